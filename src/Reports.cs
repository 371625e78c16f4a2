/*
 * Exposes a native report library to .NET through P/Invoke, with one wrapper method per native
 * entry point. Input JSON text becomes null-terminated UTF-8, which rp_json_of_string parses into
 * a native handle. That handle is then passed to a render, sign, validate or settings call. Each
 * native result is tested with rp_is_error; an error handle becomes an Exception through
 * GetErrorMessage, which also frees it. Text or byte results are read in two calls, first with a
 * null buffer to size the array and then to fill it, and the handles are released with rp_free
 * before returning.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Field
{
  public class Reports : IReports
  {
    private enum RP_ERROR
    {
      RP_NO_ERROR = 0,
      RP_REPORTS_ERROR,
      RP_INPUT_ERROR,
      RP_RENDER_ERROR,
      RP_PDF_ERROR,
      /// <summary>
      /// The explicit 7 skips values 5 and 6, so RP_RUNTIME_ERROR is 8 and RP_SIG_ERROR is 9.
      /// </summary>
      RP_AUTH_ERROR = 7,
      RP_RUNTIME_ERROR,
      RP_SIG_ERROR
    }

    private enum RP_TYPE
    {
      RP_TYPE_NULL = 0,
      RP_TYPE_BOOL,
      RP_TYPE_INT,
      RP_TYPE_FLOAT,
      RP_TYPE_STRING,
      RP_TYPE_ARRAY,
      RP_TYPE_OBJECT,
      /// <summary>
      /// Set to 9, so the values 7 and 8 belong to no member of this enum.
      /// </summary>
      RP_TYPE_OTHER = 9
    }

    /// <summary>
    /// Size of the buffer handed to rp_get_error. A shorter message leaves the rest of the buffer
    /// as zero bytes, which GetErrorMessage cuts off.
    /// </summary>
    private const int RP_MAX_ERR_MSG_LEN = 1024;
    /// <summary>
    /// DllImport resolves this base name with the platform's usual shared-library prefix and
    /// extension when the first native call is made.
    /// </summary>
    private const string LibReports = "libreports";

    [DllImport(LibReports, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe void* rp_json_of_string(byte[] param);

    [DllImport(LibReports, CallingConvention = CallingConvention.Cdecl)]
    private static extern void rp_init();

    [DllImport(LibReports, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe void rp_free(void* val);

    [DllImport(LibReports, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe bool rp_is_error(void* val);

    [DllImport(LibReports, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe IntPtr rp_get_error(void* val, int* err, byte[] msg);

    [DllImport(LibReports, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe uint rp_get_string_val(void* val, byte[] buf);

    [DllImport(LibReports, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int rp_get_int_val(void* val);

    [DllImport(LibReports, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe void* rp_get_field(void* val, int index);

    [DllImport(LibReports, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe void* rp_version();

    [DllImport(LibReports, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe void* rp_set_log_level(int n);

    [DllImport(LibReports, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe void* rp_set_log_flag(int f);

    [DllImport(LibReports, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe void* rp_set_defaults(void* param);

    [DllImport(LibReports, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe void* rp_pdf_of_json(void* param);

    [DllImport(LibReports, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe void* rp_write_pdf_from_json(void* param, byte[] filename);

    [DllImport(LibReports, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe void* rp_signedpdf_of_json(void* param);

    [DllImport(LibReports, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe void* rp_write_signedpdf_from_json(void* param, byte[] filename);

    [DllImport(LibReports, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe void* rp_validatedpdf_of_json(void* param);

    [DllImport(LibReports, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe void* rp_write_validatedpdf_from_json(void* param, byte[] filename);

    /// <summary>
    /// Runs rp_init once, before the first instance is built or any static member is used, so every
    /// native call below comes after initialization.
    /// </summary>
    static Reports()
    {
      rp_init();
    }

    /// <summary>
    /// Copies the error text of an error handle into a fixed 1024-byte buffer and then frees the
    /// handle, so callers must not free it again. The code written to err is not passed back.
    /// </summary>
    private unsafe string GetErrorMessage(void* exn)
    {
      byte[] msg = new byte[RP_MAX_ERR_MSG_LEN];
      int err;
      rp_get_error(exn, &err, msg);
      rp_free(exn);
      // The bytes after the message stay zero, so the text is cut at the first '\0'; the bytes
      // "bad\0\0..." give "bad".
      return Encoding.UTF8.GetString(msg).Split('\0')[0];
    }

    /// <summary>
    /// Even on success the native call returns a handle, which is checked and then freed.
    /// </summary>
    public unsafe void SetLogLevel(int n)
    {
      void* exn = rp_set_log_level(n);
      if (rp_is_error(exn)) throw new Exception(GetErrorMessage(exn));
      rp_free(exn);
    }

    public unsafe void SetLogFlag(int f)
    {
      void* exn = rp_set_log_flag(f);
      if (rp_is_error(exn)) throw new Exception(GetErrorMessage(exn));
      rp_free(exn);
    }

    public unsafe string Version()
    {
      void* exn = rp_version();
      if (rp_is_error(exn)) throw new Exception(GetErrorMessage(exn));
      // The value returned by the call with a null buffer sizes the array, and the second call
      // fills that array.
      byte[] r = new byte[rp_get_string_val(exn, null)];
      rp_get_string_val(exn, r);
      rp_free(exn);
      return Encoding.UTF8.GetString(r);
    }

    public unsafe void SetDefaults(string param)
    {
      // The appended '\0' ends the C-style string; "{}" becomes the three bytes 7B 7D 00.
      void* p = rp_json_of_string(Encoding.UTF8.GetBytes(param + '\0'));
      if (rp_is_error(p)) throw new Exception(GetErrorMessage(p));
      // p remains owned here and is freed on both the error path and the success path, after the
      // native call has finished with it.
      void* exn = rp_set_defaults(p);
      if (rp_is_error(exn))
      {
        rp_free(p);
        throw new Exception(GetErrorMessage(exn));
      }
      rp_free(p);
      rp_free(exn);
    }

    public unsafe byte[] Renders(string param)
    {
      void* p = rp_json_of_string(Encoding.UTF8.GetBytes(param + '\0'));
      // If parsing fails, GetErrorMessage frees p, so nothing else has to be released before
      // throwing.
      if (rp_is_error(p)) throw new Exception(GetErrorMessage(p));
      void* c = rp_pdf_of_json(p);
      if (rp_is_error(c))
      {
        rp_free(p);
        throw new Exception(GetErrorMessage(c));
      }
      // Uses the same two-call read as Version, but the bytes are returned raw rather than
      // decoded, since they are the rendered report.
      byte[] r = new byte[rp_get_string_val(c, null)];
      rp_get_string_val(c, r);
      rp_free(p);
      rp_free(c);
      return r;
    }

    public unsafe void Render(string param, string filename)
    {
      Encoding enc = Encoding.UTF8;
      void* p = rp_json_of_string(enc.GetBytes(param + '\0'));
      if (rp_is_error(p)) throw new Exception(GetErrorMessage(p));
      // The file name is also passed as null-terminated UTF-8.
      void* exn = rp_write_pdf_from_json(p, enc.GetBytes(filename + '\0'));
      if (rp_is_error(exn))
      {
        rp_free(p);
        throw new Exception(GetErrorMessage(exn));
      }
      rp_free(p);
      rp_free(exn);
    }

    /// <summary>
    /// Follows the same flow as Renders, but goes through rp_signedpdf_of_json.
    /// </summary>
    public unsafe byte[] Signs(string param)
    {
      void* p = rp_json_of_string(Encoding.UTF8.GetBytes(param + '\0'));
      if (rp_is_error(p)) throw new Exception(GetErrorMessage(p));
      void* c = rp_signedpdf_of_json(p);
      if (rp_is_error(c))
      {
        rp_free(p);
        throw new Exception(GetErrorMessage(c));
      }
      byte[] r = new byte[rp_get_string_val(c, null)];
      rp_get_string_val(c, r);
      rp_free(p);
      rp_free(c);
      return r;
    }

    public unsafe void Sign(string param, string filename)
    {
      Encoding enc = Encoding.UTF8;
      void* p = rp_json_of_string(enc.GetBytes(param + '\0'));
      if (rp_is_error(p)) throw new Exception(GetErrorMessage(p));
      void* exn = rp_write_signedpdf_from_json(p, enc.GetBytes(filename + '\0'));
      if (rp_is_error(exn))
      {
        rp_free(p);
        throw new Exception(GetErrorMessage(exn));
      }
      rp_free(p);
      rp_free(exn);
    }

    public unsafe Tuple<string, byte[]> Validates(string param)
    {
      void* p = rp_json_of_string(Encoding.UTF8.GetBytes(param + '\0'));
      if (rp_is_error(p)) throw new Exception(GetErrorMessage(p));
      void* c = rp_validatedpdf_of_json(p);
      if (rp_is_error(c))
      {
        rp_free(p);
        throw new Exception(GetErrorMessage(c));
      }
      // The result holds two fields: index 0 is the status text and index 1 the report bytes. Each
      // field handle is freed along with c and p.
      void* x0 = rp_get_field(c, 0);
      byte[] r0 = new byte[rp_get_string_val(x0, null)];
      rp_get_string_val(x0, r0);
      void* x1 = rp_get_field(c, 1);
      byte[] r1 = new byte[rp_get_string_val(x1, null)];
      rp_get_string_val(x1, r1);
      rp_free(x0);
      rp_free(x1);
      rp_free(c);
      rp_free(p);
      // The status is decoded as ASCII, so any byte above 127 comes out as '?'.
      return Tuple.Create(Encoding.ASCII.GetString(r0), r1);
    }

    public unsafe string Validate(string param, string filename)
    {
      Encoding enc = Encoding.UTF8;
      void* p = rp_json_of_string(enc.GetBytes(param + '\0'));
      if (rp_is_error(p)) throw new Exception(GetErrorMessage(p));
      void* exn = rp_write_validatedpdf_from_json(p, enc.GetBytes(filename + '\0'));
      if (rp_is_error(exn))
      {
        rp_free(p);
        throw new Exception(GetErrorMessage(exn));
      }
      // The write call's result carries the status string, which is read with the same two-call
      // pattern.
      byte[] r = new byte[rp_get_string_val(exn, null)];
      rp_get_string_val(exn, r);
      rp_free(p);
      rp_free(exn);
      return Encoding.ASCII.GetString(r);
    }
  }
}
