/*
 * Positional record for a markup reply: id, author, date and text.
 */
namespace Zalvidor.Model;

public sealed record Reply(string Id, string Author, string Date, string Text);
