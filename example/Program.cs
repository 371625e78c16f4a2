/*
 * Reads a JSON report, optionally applies a defaults file, then writes the rendered, signed and
 * validated PDFs and prints the validation result; any exception exits with 1.
 */
using System;
using System.IO;
using Field;

// example REPORT.json OUT.pdf [DEFAULTS.json]: renders, signs and validates the report.
if (args.Length < 2)
{
  Console.Error.WriteLine("usage: example REPORT.json OUT.pdf [DEFAULTS.json]");
  return 1;
}
try
{
  IReports reports = new Reports();
  reports.SetLogLevel(1);
  Console.WriteLine(reports.Version());
  if (args.Length > 2) reports.SetDefaults(File.ReadAllText(args[2]));
  string report = File.ReadAllText(args[0]);
  reports.Render(report, args[1]);
  // Path.ChangeExtension replaces the .pdf ending, so OUT.pdf yields OUT.signed.pdf beside the
  // rendered file.
  reports.Sign(report, Path.ChangeExtension(args[1], ".signed.pdf"));
  Console.WriteLine(reports.Validate(report, Path.ChangeExtension(args[1], ".validated.pdf")));
  return 0;
}
catch (Exception e)
{
  Console.Error.WriteLine(e.Message);
  return 1;
}
