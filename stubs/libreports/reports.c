/* Stand-in for the native report library libreports, not the real one: it renders a report's
 * JSON members as lines of text in a plain PDF, signs it with a SHA-256 line and validates that
 * its text fits Latin-1. JSON parsing is cJSON's and the digest is libcrypto's. */
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <cjson/cJSON.h>
#include <openssl/sha.h>

enum { V_NULL, V_STRING, V_ARRAY, V_JSON, V_ERROR };
enum { RP_INPUT_ERROR = 2, RP_RUNTIME_ERROR = 8 };
enum { RENDER, SIGN, VALIDATE };
#define LINES_PER_PAGE 54

/* A string or error keeps its bytes, an array its items, parsed JSON its cJSON tree. */
typedef struct value
{
  int type, code;
  size_t len;
  char *bytes;
  struct value **items;
  cJSON *json;
} value;

static int log_level, log_flag;
static cJSON *defaults;

static value *mk(int type, int code, const void *bytes, size_t len)
{
  value *v = calloc(1, sizeof *v);
  v->type = type;
  v->code = code;
  v->len = len;
  v->bytes = malloc(len + 1);
  memcpy(v->bytes, bytes, len);
  v->bytes[len] = 0;
  return v;
}

static value *error(int code, const char *fmt, ...)
{
  char msg[1024];
  va_list ap;
  va_start(ap, fmt);
  vsnprintf(msg, sizeof msg, fmt, ap);
  va_end(ap);
  return mk(V_ERROR, code, msg, strlen(msg));
}

void rp_init(void)
{
  log_level = log_flag = 0;
  cJSON_Delete(defaults);
  defaults = NULL;
}

void rp_free(value *v)
{
  if (!v) return;
  for (size_t i = 0; v->type == V_ARRAY && i < v->len; i++) rp_free(v->items[i]);
  cJSON_Delete(v->json);
  free(v->items);
  free(v->bytes);
  free(v);
}

int rp_is_error(value *v)
{
  return v->type == V_ERROR;
}

char *rp_get_error(value *v, int *code, char *msg)
{
  *code = v->code;
  snprintf(msg, 1024, "%s", v->bytes);
  return msg;
}

unsigned rp_get_string_val(value *v, char *buf)
{
  if (buf) memcpy(buf, v->bytes, v->len);
  return v->len;
}

value *rp_get_field(value *v, int i)
{
  value *e = v->items[i];
  return mk(e->type, e->code, e->bytes, e->len);
}

value *rp_version(void)
{
  const char *version = "libreports stand-in 0.1";
  return mk(V_STRING, 0, version, strlen(version));
}

value *rp_json_of_string(const char *text)
{
  const char *end = text;
  cJSON *json = cJSON_ParseWithOpts(text, &end, 1);
  if (!json) return error(RP_INPUT_ERROR, "malformed JSON at byte %ld", (long)(end - text));
  value *v = mk(V_JSON, 0, "", 0);
  v->json = json;
  return v;
}

value *rp_set_log_level(int n)
{
  if (n < 0) return error(RP_INPUT_ERROR, "log level must not be negative: %d", n);
  log_level = n;
  return mk(V_NULL, 0, "", 0);
}

value *rp_set_log_flag(int f)
{
  if (f < 0) return error(RP_INPUT_ERROR, "log flag must not be negative: %d", f);
  log_flag = f;
  return mk(V_NULL, 0, "", 0);
}

value *rp_set_defaults(value *param)
{
  if (!cJSON_IsObject(param->json)) return error(RP_INPUT_ERROR, "defaults must be a JSON object");
  cJSON_Delete(defaults);
  defaults = cJSON_Duplicate(param->json, 1);
  return mk(V_NULL, 0, "", 0);
}

/* Writes UTF-8 text as escaped Latin-1; a character outside Latin-1 becomes '?' and is counted. */
static void put_text(FILE *out, const unsigned char *s, int *bad)
{
  while (*s)
  {
    unsigned c = *s++, n = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
    if (c >= 0x80)
    {
      c = n ? c & 0x3F >> n : 0x100;
      for (; n && (*s & 0xC0) == 0x80; n--) c = c << 6 | (*s++ & 0x3F);
    }
    if (c > 0xFF) (*bad)++, c = '?';
    if (c == '(' || c == ')' || c == '\\') fputc('\\', out);
    fputc(c, out);
  }
}

/* Renders the parameters, the defaults merged in, as one line a member, LINES_PER_PAGE a page. */
static value *report(value *param, int kind, int *bad)
{
  static const char *ops[] = {"render", "sign", "validate"};
  if (!cJSON_IsObject(param->json)) return error(RP_INPUT_ERROR, "report parameters must be a JSON object");
  cJSON *merged = cJSON_Duplicate(param->json, 1), *d, *m;
  cJSON_ArrayForEach(d, defaults)
    if (!cJSON_GetObjectItemCaseSensitive(merged, d->string))
      cJSON_AddItemToObject(merged, d->string, cJSON_Duplicate(d, 1));
  int pages = (cJSON_GetArraySize(merged) + LINES_PER_PAGE - 1) / LINES_PER_PAGE;
  if (!pages) pages = 1;
  int objects = 4 + 2 * pages;
  long *offset = calloc(objects, sizeof *offset);
  char *pdf, *content;
  size_t size, content_size;
  FILE *out = open_memstream(&pdf, &size);
  *bad = 0;
  fprintf(out, "%%PDF-1.4\n");
  offset[1] = ftell(out);
  fprintf(out, "1 0 obj <</Type/Catalog/Pages 2 0 R>> endobj\n");
  offset[2] = ftell(out);
  fprintf(out, "2 0 obj <</Type/Pages/Count %d/Kids[", pages);
  for (int o = 4; o < objects; o += 2) fprintf(out, " %d 0 R", o);
  fprintf(out, "]>> endobj\n");
  offset[3] = ftell(out);
  fprintf(out, "3 0 obj <</Type/Font/Subtype/Type1/BaseFont/Helvetica/Encoding/WinAnsiEncoding>> endobj\n");
  m = merged->child;
  for (int o = 4; o < objects; o += 2)
  {
    FILE *c = open_memstream(&content, &content_size);
    fprintf(c, "BT /F1 11 Tf 14 TL 50 800 Td\n");
    for (int line = 0; m && line < LINES_PER_PAGE; line++, m = m->next)
    {
      char *text = cJSON_IsString(m) ? m->valuestring : cJSON_PrintUnformatted(m);
      fputc('(', c);
      put_text(c, (unsigned char *)m->string, bad);
      fprintf(c, ": ");
      put_text(c, (unsigned char *)text, bad);
      fprintf(c, ") Tj T*\n");
      if (text != m->valuestring) cJSON_free(text);
    }
    fprintf(c, "ET\n");
    fclose(c);
    offset[o] = ftell(out);
    fprintf(out, "%d 0 obj <</Type/Page/Parent 2 0 R/MediaBox[0 0 595 842]/Resources<</Font<</F1 3 0 R>>>>"
                 "/Contents %d 0 R>> endobj\n", o, o + 1);
    offset[o + 1] = ftell(out);
    fprintf(out, "%d 0 obj <</Length %zu>> stream\n%sendstream endobj\n", o + 1, content_size, content);
    free(content);
  }
  long xref = ftell(out);
  fprintf(out, "xref\n0 %d\n0000000000 65535 f \n", objects);
  for (int o = 1; o < objects; o++) fprintf(out, "%010ld 00000 n \n", offset[o]);
  fprintf(out, "trailer <</Size %d/Root 1 0 R>>\nstartxref\n%ld\n%%%%EOF\n", objects, xref);
  if (kind == SIGN)
  {
    unsigned char digest[SHA256_DIGEST_LENGTH];
    fflush(out);
    SHA256((unsigned char *)pdf, size, digest);
    fprintf(out, "%%SHA256 ");
    for (int i = 0; i < SHA256_DIGEST_LENGTH; i++) fprintf(out, "%02x", digest[i]);
    fprintf(out, "\n");
  }
  fclose(out);
  if (log_level >= 1)
  {
    char *json = log_flag & 1 ? cJSON_PrintUnformatted(merged) : NULL;
    fprintf(stderr, "libreports: %s: %d pages, %zu bytes%s%s\n", ops[kind], pages, size,
            json ? " " : "", json ? json : "");
    cJSON_free(json);
  }
  value *v = mk(V_STRING, 0, pdf, size);
  free(pdf);
  free(offset);
  cJSON_Delete(merged);
  return v;
}

static value *status(int bad)
{
  char text[64];
  if (bad) snprintf(text, sizeof text, "invalid: %d characters outside Latin-1", bad);
  else snprintf(text, sizeof text, "valid");
  return mk(V_STRING, 0, text, strlen(text));
}

/* Writes a rendered report to the file and hands back result, or the error instead. */
static value *write_file(value *pdf, const char *filename, value *result)
{
  if (pdf->type == V_ERROR)
  {
    rp_free(result);
    return pdf;
  }
  FILE *f = fopen(filename, "wb");
  int ok = f && fwrite(pdf->bytes, 1, pdf->len, f) == pdf->len;
  if (f && fclose(f)) ok = 0;
  value *v = ok ? result : error(RP_RUNTIME_ERROR, "cannot write %s: %s", filename, strerror(errno));
  rp_free(pdf);
  if (!ok) rp_free(result);
  return v;
}

value *rp_pdf_of_json(value *param)
{
  int bad;
  return report(param, RENDER, &bad);
}

value *rp_write_pdf_from_json(value *param, const char *filename)
{
  int bad;
  return write_file(report(param, RENDER, &bad), filename, mk(V_NULL, 0, "", 0));
}

value *rp_signedpdf_of_json(value *param)
{
  int bad;
  return report(param, SIGN, &bad);
}

value *rp_write_signedpdf_from_json(value *param, const char *filename)
{
  int bad;
  return write_file(report(param, SIGN, &bad), filename, mk(V_NULL, 0, "", 0));
}

value *rp_validatedpdf_of_json(value *param)
{
  int bad;
  value *pdf = report(param, VALIDATE, &bad);
  if (pdf->type == V_ERROR) return pdf;
  value *v = mk(V_ARRAY, 0, "", 0);
  v->len = 2;
  v->items = malloc(2 * sizeof *v->items);
  v->items[0] = status(bad);
  v->items[1] = pdf;
  return v;
}

value *rp_write_validatedpdf_from_json(value *param, const char *filename)
{
  int bad = 0;
  value *pdf = report(param, VALIDATE, &bad);
  return write_file(pdf, filename, status(bad));
}
