/*
 * Maps transcript format names to TranscriptFormat values and gives each format its stored name,
 * shown title, file extension and content type. Named accepts several spellings per format, and
 * each RawValue result is one of the names Named maps back to the same format.
 */
using System.Collections.Generic;

namespace PelvoDor.Core;

/// <summary>
/// The file formats a transcript can be saved as: their names, titles, file
/// extensions and content types.
/// </summary>
public static class TranscriptFormatExtensions
{
	/// <summary>The format a name stands for, or null when it names none.</summary>
	public static TranscriptFormat? Named(this string name)
	{
		// Lowercasing first lets "TXT" or "Md" match the lowercase cases below.
		switch (Strings.Lowercased(name))
		{
			case "text":
			case "txt":
			case "plain":
				return TranscriptFormat.Text;
			case "markdown":
			case "md":
				return TranscriptFormat.Markdown;
			case "srt":
			case "subtitles":
				return TranscriptFormat.Srt;
			case "csv":
				return TranscriptFormat.Csv;
			case "json":
				return TranscriptFormat.Json;
			default:
				// Any other spelling, such as "subrip", gives null rather than a default format.
				return null;
		}
	}

	/// <summary>
	/// Each switch here ends in a default arm, so Json and any value not listed before it both take
	/// the JSON result.
	/// </summary>
	public static string RawValue(this TranscriptFormat format) =>
		format switch
		{
			TranscriptFormat.Text => "text",
			TranscriptFormat.Markdown => "markdown",
			TranscriptFormat.Srt => "srt",
			TranscriptFormat.Csv => "csv",
			_ => "json",
		};

	public static string Title(this TranscriptFormat format) =>
		format switch
		{
			TranscriptFormat.Text => L.T("Plain Text"),
			TranscriptFormat.Markdown => "Markdown",
			TranscriptFormat.Srt => L.T("Subtitles (SRT)"),
			TranscriptFormat.Csv => L.T("Spreadsheet (CSV)"),
			_ => "JSON",
		};

	public static string FileExtension(this TranscriptFormat format) =>
		format switch
		{
			TranscriptFormat.Text => "txt",
			TranscriptFormat.Markdown => "md",
			TranscriptFormat.Srt => "srt",
			TranscriptFormat.Csv => "csv",
			_ => "json",
		};

	public static string ContentType(this TranscriptFormat format) =>
		format switch
		{
			TranscriptFormat.Text => "text/plain",
			TranscriptFormat.Markdown => "text/markdown",
			TranscriptFormat.Srt => "application/x-subrip",
			TranscriptFormat.Csv => "text/csv",
			_ => "application/json",
		};

	/// <summary>
	/// The five formats, in the same order the switches list them.
	/// </summary>
	public static IReadOnlyList<TranscriptFormat> AllCases { get; } =
		new[] { TranscriptFormat.Text, TranscriptFormat.Markdown, TranscriptFormat.Srt, TranscriptFormat.Csv, TranscriptFormat.Json };
}
