/*
 * One result row whose every field is held as display text.
 */
namespace Gosposhlina.App.ViewModels;

public sealed record ResultRow(string From, string To, string Amount, string Basis, string Note, string Formula);
