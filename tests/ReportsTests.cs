/*
 * Checks each IReports call against the PDF text it produces. Renders, Signs and Validates return
 * bytes, while Render, Sign and Validate write a file, and tests compare the two through Written.
 * Tests that change log level, flags or defaults reset them in finally, so the next test starts
 * from level 0, flag 0 and empty defaults.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Field;
using Xunit;

namespace Field.Tests
{
  /// <summary>
  /// One class, so that the tests sharing the native state (defaults, log level and flags) run one
  /// at a time.
  /// </summary>
  public class ReportsTests
  {
    private const string Report = "{\"title\":\"Q3 (draft)\",\"pages\":2,\"tags\":[\"a\",\"b\"]}";
    private readonly IReports reports = new Reports();

    /// <summary>
    /// Latin-1 maps each byte to one char, so PDF bytes become text one-to-one and escapes such as
    /// \( can be matched exactly.
    /// </summary>
    private static string Text(byte[] pdf) => Encoding.Latin1.GetString(pdf);

    /// <summary>
    /// Hands write a new temporary file name and returns the bytes written there.
    /// </summary>
    private static byte[] Written(Action<string> write)
    {
      // A fresh GUID name keeps runs apart; the finally deletes the file even when write or the
      // read throws.
      string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
      try
      {
        write(file);
        return File.ReadAllBytes(file);
      }
      finally
      {
        File.Delete(file);
      }
    }

    [Fact]
    public void VersionReturnsTheWholeNativeText()
    {
      Assert.Equal("libreports stand-in 0.1", reports.Version());
    }

    [Fact]
    public void LoggingTakesValidValuesAndRefusesNegativeOnes()
    {
      try
      {
        reports.SetLogLevel(1);
        reports.SetLogFlag(1);
        reports.Renders(Report);
        // A negative level throws, and the message names the rejected value.
        Exception e = Assert.Throws<Exception>(() => reports.SetLogLevel(-1));
        Assert.Equal("log level must not be negative: -1", e.Message);
        Assert.Throws<Exception>(() => reports.SetLogFlag(-2));
      }
      finally
      {
        reports.SetLogLevel(0);
        reports.SetLogFlag(0);
      }
    }

    [Fact]
    public void DefaultsFillMissingMembersAndOwnMembersWin()
    {
      try
      {
        reports.SetDefaults("{\"author\":\"Ann\",\"title\":\"Untitled\"}");
        string text = Text(reports.Renders(Report));
        Assert.Contains("(author: Ann)", text);
        // The parentheses in the title appear escaped as \( and \), as PDF string literals need,
        // and the report's own title beats the default.
        Assert.Contains("(title: Q3 \\(draft\\))", text);
        Assert.DoesNotContain("Untitled", text);
      }
      finally
      {
        reports.SetDefaults("{}");
      }
      // After the reset to an empty object, no author default is left to fill in.
      Assert.DoesNotContain("author", Text(reports.Renders(Report)));
    }

    [Fact]
    public void RenderGivesALineForEachMemberInMemoryAndInAFile()
    {
      byte[] pdf = reports.Renders(Report);
      string text = Text(pdf);
      Assert.StartsWith("%PDF-", text);
      Assert.Contains("(title: Q3 \\(draft\\))", text);
      Assert.Contains("(pages: 2)", text);
      Assert.Contains("(tags: [\"a\",\"b\"])", text);
      Assert.Equal(pdf, Written(file => reports.Render(Report, file)));
    }

    [Fact]
    public void SignAppendsTheDigestOfTheRenderedReport()
    {
      byte[] signed = reports.Signs(Report);
      byte[] pdf = reports.Renders(Report);
      // The digest is lowercase hex SHA-256 of the unsigned rendering, so a signed file is the
      // rendered bytes plus one trailing comment line.
      string digest = Convert.ToHexStringLower(SHA256.HashData(pdf));
      Assert.Equal(Text(pdf) + "%SHA256 " + digest + "\n", Text(signed));
      Assert.Equal(signed, Written(file => reports.Sign(Report, file)));
    }

    [Fact]
    public void ValidateReportsCharactersOutsideLatin1()
    {
      Tuple<string, byte[]> valid = reports.Validates("{\"name\":\"Zoë\"}");
      Assert.Equal("valid", valid.Item1);
      Assert.Contains("(name: Zo\u00eb)", Text(valid.Item2));
      string json = "{\"name\":\"Zoë ✓ 日\"}";
      Tuple<string, byte[]> invalid = reports.Validates(json);
      // ë lies in Latin-1 but ✓ and 日 do not, so 2 characters are counted and each is rendered as
      // ?.
      Assert.Equal("invalid: 2 characters outside Latin-1", invalid.Item1);
      Assert.Contains("(name: Zo\u00eb ? ?)", Text(invalid.Item2));
      // Validate must return the same verdict string and write the same bytes that Validates
      // returns.
      Assert.Equal(invalid.Item2, Written(file => Assert.Equal(invalid.Item1, reports.Validate(json, file))));
    }

    [Fact]
    public void NativeErrorsBecomeExceptionsWithTheNativeMessage()
    {
      Assert.Equal("malformed JSON at byte 1", Assert.Throws<Exception>(() => reports.SetDefaults("{")).Message);
      Assert.Equal("report parameters must be a JSON object",
                   Assert.Throws<Exception>(() => reports.Signs("[1]")).Message);
      // The GUID directory is not created here, so the write fails and the operating system's
      // error text ends the message.
      string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "out.pdf");
      Exception e = Assert.Throws<Exception>(() => reports.Render(Report, file));
      Assert.Equal("cannot write " + file + ": No such file or directory", e.Message);
    }
  }
}
