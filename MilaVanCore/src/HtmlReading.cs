/*
 * Pairs a RichDocument with an integer as one immutable value.
 */
namespace MilaVan.Core;

/// <summary>
/// Record equality compares Document and TooLarge, not the record's reference.
/// </summary>
public sealed record HtmlReading(RichDocument Document, int TooLarge);
