using System;

namespace Field
{
  /// <summary>
  /// Every method turns a native error into a System.Exception carrying the native message text.
  /// JSON arguments are passed to the native parser as UTF-8 text.
  /// </summary>
  public interface IReports
  {
    /**
     * Set logging level.
     */
    void SetLogLevel(int n);

    /**
     * Set logging flags.
     */
    void SetLogFlag(int f);

    /**
     * Report writer version info.
     */
    string Version();

    /**
     * Set the application defaults from a JSON string.
     */
    void SetDefaults(string param);

    /**
     * Render a report from JSON and return the bytes in memory.
     */
    byte[] Renders(string param);

    /**
     * Render a report from JSON and write it to the named file.
     */
    void Render(string param, string filename);

    /**
     * Render a signed report from JSON and return the bytes in memory.
     */
    byte[] Signs(string param);

    /**
     * Render a signed report from JSON and write it to the named file.
     */
    void Sign(string param, string filename);

    /**
     * Render a validated report from JSON and return the bytes in memory.
     * Returns a tuple of status string and rendered report bytes.
     */
    Tuple<string, byte[]> Validates(string param);

    /**
     * Render a validated report from JSON and write it to the named file.
     * Returns the status string.
     */
    string Validate(string param, string filename);
  }
}
