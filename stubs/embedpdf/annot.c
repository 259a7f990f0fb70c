/* Stand-in for the "embedpdf" PDFium build (see embedpdf.c): its annotation and link functions, over
   stock PDFium's public API and written from their callers in the C#. That API writes no names,
   numbers, arrays or nested dictionaries into an annotation beyond its own setters, so several
   functions here fail or do part of the work; the README says what is lost. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "embedpdf.h"

/* ASCII as the UTF-16LE that PDFium's string setters take. */
static void widen(const char *s, unsigned short *w) {
  while ((*w++ = (unsigned char)*s++)) {}
}

/* A string or name of the annotation's dictionary as ASCII; "" when absent or too long. */
static void get_text(FPDF_ANNOTATION a, const char *key, char *out, size_t n) {
  unsigned short w[256];
  size_t i = 0;
  if (FPDFAnnot_GetStringValue(a, key, w, sizeof w) <= sizeof w)
    for (; i + 1 < n && w[i]; i++) out[i] = w[i] < 128 ? (char)w[i] : '?';
  out[i] = 0;
}

/* A number as PDF writes it, whatever the process's locale: at most three decimals. */
static char *put_num(char *p, float v) {
  long m = (long)(v * 1000 + (v < 0 ? -0.5f : 0.5f));
  if (m < 0) *p++ = '-', m = -m;
  p += sprintf(p, "%ld", m / 1000);
  if (m % 1000) {
    p += sprintf(p, ".%03ld", m % 1000);
    while (p[-1] == '0') p--;
  }
  *p = 0;
  return p;
}

static float get_num(const char *s) {
  float v = 0, scale = 0, sign = *s == '-' ? -1 : 1;
  for (s += *s == '-' || *s == '+'; *s; s++)
    if (*s == '.') scale = 1;
    else if (*s >= '0' && *s <= '9') v = v * 10 + (*s - '0'), scale *= 10;
  return sign * (scale > 1 ? v / scale : v);
}

/* What the C# asks later of an annotation it created, kept until FPDFPage_CloseAnnot: its page, for
   EPDFAnnot_GenerateAppearance, and an opacity waiting for the colour that PDFium writes /CA with. */
struct made {
  struct made *next;
  FPDF_ANNOTATION annot;
  FPDF_PAGE page;
  int alpha; /* 0..255, or -1 for none */
};
static struct made *made;

static struct made *made_of(FPDF_ANNOTATION a) {
  struct made *m = made;
  while (m && m->annot != a) m = m->next;
  return m;
}

/* Stock PDFium creates no Line, Polygon or PolyLine annotation. Those are made as Ink ones instead,
   whose one stroke holds the points SetLine and SetVertices are given (closed for a polygon), so
   PDFium writes and draws them; this key keeps the subtype they stand for, which reading reports. */
static const char SURROGATE[] = "EPDF_Subtype";
static const char *const stand_for[] = {[FPDF_ANNOT_LINE] = "Line", [FPDF_ANNOT_POLYGON] = "Polygon",
                                        [FPDF_ANNOT_POLYLINE] = "PolyLine"};

static int surrogate_of(FPDF_ANNOTATION a) {
  char s[16];
  get_text(a, SURROGATE, s, sizeof s);
  for (int t = FPDF_ANNOT_LINE; t <= FPDF_ANNOT_POLYLINE; t++)
    if (stand_for[t] && !strcmp(s, stand_for[t])) return t;
  return 0;
}

static int set_stroke(FPDF_ANNOTATION a, const FS_POINTF *pts, unsigned int n, int closed) {
  FS_POINTF *p = malloc((n + 1) * sizeof *p);
  if (!p) return 0;
  memcpy(p, pts, n * sizeof *p);
  if (closed && n) p[n++] = pts[0];
  FPDFAnnot_RemoveInkList(a);
  int ok = FPDFAnnot_AddInkStroke(a, p, n) >= 0;
  free(p);
  return ok;
}

/* The surrogate's points: their count, and the points themselves when buf holds that many. */
static unsigned long get_stroke(FPDF_ANNOTATION a, FS_POINTF *buf, unsigned long len) {
  unsigned long n = FPDFAnnot_GetInkListPath(a, 0, NULL, 0);
  FS_POINTF *p = n ? malloc(n * sizeof *p) : NULL;
  if (!p) return 0;
  FPDFAnnot_GetInkListPath(a, 0, p, n);
  n -= n > 1 && surrogate_of(a) == FPDF_ANNOT_POLYGON; /* the closing point */
  if (buf && len >= n) memcpy(buf, p, n * sizeof *p);
  free(p);
  return n;
}

/* These five of PDFium's own functions are wrapped here rather than by locked.py: besides taking the
   lock, they make and read the Ink stand-ins and keep `made`. */
FPDF_ANNOTATION FPDFPage_CreateAnnot(FPDF_PAGE page, FPDF_ANNOTATION_SUBTYPE subtype) {
  epdf_lock();
  EPDF_REAL(FPDFPage_CreateAnnot);
  int stand_in = subtype == FPDF_ANNOT_LINE || subtype == FPDF_ANNOT_POLYGON || subtype == FPDF_ANNOT_POLYLINE;
  FPDF_ANNOTATION a = real(page, stand_in ? FPDF_ANNOT_INK : subtype);
  if (a && stand_in) {
    unsigned short w[16];
    widen(stand_for[subtype], w);
    FPDFAnnot_SetStringValue(a, SURROGATE, w);
  }
  struct made *m = a ? malloc(sizeof *m) : NULL;
  if (m) *m = (struct made){made, a, page, -1}, made = m;
  if (a) epdf_annots_changed(page);
  epdf_unlock();
  return a;
}

void FPDFPage_CloseAnnot(FPDF_ANNOTATION annot) {
  epdf_lock();
  EPDF_REAL(FPDFPage_CloseAnnot);
  for (struct made **p = &made; *p; p = &(*p)->next)
    if ((*p)->annot == annot) {
      struct made *m = *p;
      *p = m->next;
      free(m);
      break;
    }
  real(annot);
  epdf_unlock();
}

FPDF_ANNOTATION_SUBTYPE FPDFAnnot_GetSubtype(FPDF_ANNOTATION annot) {
  epdf_lock();
  EPDF_REAL(FPDFAnnot_GetSubtype);
  FPDF_ANNOTATION_SUBTYPE st = real(annot), s;
  if (st == FPDF_ANNOT_INK && (s = surrogate_of(annot))) st = s;
  epdf_unlock();
  return st;
}

FPDF_BOOL FPDFAnnot_GetLine(FPDF_ANNOTATION annot, FS_POINTF *start, FS_POINTF *end) {
  epdf_lock();
  EPDF_REAL(FPDFAnnot_GetLine);
  FS_POINTF p[2];
  FPDF_BOOL ok;
  if (surrogate_of(annot) != FPDF_ANNOT_LINE) ok = real(annot, start, end);
  else if ((ok = get_stroke(annot, p, 2) == 2)) *start = p[0], *end = p[1];
  epdf_unlock();
  return ok;
}

unsigned long FPDFAnnot_GetVertices(FPDF_ANNOTATION annot, FS_POINTF *buffer, unsigned long length) {
  epdf_lock();
  EPDF_REAL(FPDFAnnot_GetVertices);
  int s = surrogate_of(annot);
  unsigned long n = s == FPDF_ANNOT_POLYGON || s == FPDF_ANNOT_POLYLINE ? get_stroke(annot, buffer, length)
                                                                        : real(annot, buffer, length);
  epdf_unlock();
  return n;
}

/* A real annotation, but a direct dictionary: PDFium gives it no object number until the page is
   drawn with its annotations, so nothing can refer to it yet. */
FPDF_EXPORT FPDF_ANNOTATION EPDFPage_CreateAnnot(FPDF_PAGE page, int subtype) {
  return FPDFPage_CreateAnnot(page, subtype);
}

/* Without loading the page nothing can be counted: 1, with no annotation to look at, sends the
   caller (HasImportable) to its full import, so no annotation is passed over. */
FPDF_EXPORT int EPDFPage_GetAnnotCountRaw(FPDF_DOCUMENT doc, int pageIndex) { return 1; }
FPDF_EXPORT FPDF_ANNOTATION EPDFPage_GetAnnotRaw(FPDF_DOCUMENT doc, int pageIndex, int index) { return NULL; }

/* /C (type 0) or /IC (1); PDFium reads them only while the annotation has no appearance stream. */
FPDF_EXPORT int EPDFAnnot_GetColor(FPDF_ANNOTATION annot, int type, unsigned int *r, unsigned int *g, unsigned int *b) {
  unsigned int a;
  epdf_lock();
  int ok = FPDFAnnot_GetColor(annot, type, r, g, b, &a);
  epdf_unlock();
  return ok;
}

/* The standard fonts by FPDF font number (regular, bold, bold italic, italic for the first three
   families), as /DA names them and as their base names. */
static const char *const da_fonts[14] = {"Cour", "CoBo", "CoBO", "CoOb", "Helv", "HeBo", "HeBO",
                                         "HeOb", "TiRo", "TiBo", "TiBI", "TiIt", "Symb", "ZaDb"};
static const char *const base_fonts[14] = {
    "Courier", "Courier-Bold", "Courier-BoldOblique", "Courier-Oblique", "Helvetica", "Helvetica-Bold",
    "Helvetica-BoldOblique", "Helvetica-Oblique", "Times-Roman", "Times-Bold", "Times-BoldItalic",
    "Times-Italic", "Symbol", "ZapfDingbats"};

/* /DA: the font (-1 when not a standard one), its size and the fill colour (black unless set). */
FPDF_EXPORT int EPDFAnnot_GetDefaultAppearance(FPDF_ANNOTATION annot, int *font, float *size, unsigned int *r,
                                               unsigned int *g, unsigned int *b) {
  char da[256], name[32] = "", *save;
  float v[4];
  int n = 0, found = 0;
  epdf_lock();
  get_text(annot, "DA", da, sizeof da);
  epdf_unlock();
  *r = *g = *b = 0;
  for (char *t = strtok_r(da, " \t\r\n", &save); t; t = strtok_r(NULL, " \t\r\n", &save)) {
    if (*t == '/') {
      snprintf(name, sizeof name, "%s", t + 1);
      continue;
    }
    if (strchr("0123456789.+-", *t)) {
      if (n == 4) memmove(v, v + 1, 3 * sizeof *v), n = 3;
      v[n++] = get_num(t);
      continue;
    }
    if (!strcmp(t, "Tf") && n >= 1) {
      *size = v[n - 1];
      *font = -1;
      for (int i = 0; i < 14; i++)
        if (!strcmp(name, da_fonts[i]) || !strcmp(name, base_fonts[i])) *font = i;
      found = 1;
    } else if (!strcmp(t, "g") && n >= 1) {
      *r = *g = *b = (unsigned int)(v[n - 1] * 255 + 0.5f);
    } else if (!strcmp(t, "rg") && n >= 3) {
      *r = (unsigned int)(v[n - 3] * 255 + 0.5f), *g = (unsigned int)(v[n - 2] * 255 + 0.5f),
      *b = (unsigned int)(v[n - 1] * 255 + 0.5f);
    } else if (!strcmp(t, "k") && n >= 4) {
      float k = 1 - v[3];
      *r = (unsigned int)((1 - v[0]) * k * 255 + 0.5f), *g = (unsigned int)((1 - v[1]) * k * 255 + 0.5f),
      *b = (unsigned int)((1 - v[2]) * k * 255 + 0.5f);
    }
    n = 0;
  }
  return found;
}

/* /IT in UTF-16; the result counts code units without the terminator. */
FPDF_EXPORT unsigned int EPDFAnnot_GetIntent(FPDF_ANNOTATION annot, void *buffer, unsigned int buflen) {
  epdf_lock();
  unsigned long bytes = FPDFAnnot_GetStringValue(annot, "IT", buffer, buflen);
  epdf_unlock();
  return bytes > 2 ? (unsigned int)(bytes / 2 - 1) : 0;
}

/* /LE as FPDF_ANNOT_LE_* numbers; only a single name (a FreeText's) can be read, not an array. */
FPDF_EXPORT int EPDFAnnot_GetLineEndings(FPDF_ANNOTATION annot, int *start, int *end) {
  static const char *const names[] = {"None", "Square", "Circle", "Diamond", "OpenArrow",
                                      "ClosedArrow", "Butt", "ROpenArrow", "RClosedArrow", "Slash"};
  char le[16];
  int found = 0;
  epdf_lock();
  if (FPDFAnnot_GetValueType(annot, "LE") == FPDF_OBJECT_NAME) {
    get_text(annot, "LE", le, sizeof le);
    for (int i = 0; i < 10; i++)
      if (!strcmp(le, names[i])) *start = 0, *end = i, found = 1;
  }
  epdf_unlock();
  return found;
}

/* /CL is an array, which the public API cannot read. */
FPDF_EXPORT unsigned int EPDFAnnot_GetCalloutLineCount(FPDF_ANNOTATION annot) { return 0; }
FPDF_EXPORT unsigned int EPDFAnnot_GetCalloutLine(FPDF_ANNOTATION annot, FS_POINTF *buffer, unsigned int length) { return 0; }

/* /CA, 1 when absent. */
FPDF_EXPORT int EPDFAnnot_GetOpacity(FPDF_ANNOTATION annot, float *opacity) {
  epdf_lock();
  int ok = !FPDFAnnot_HasKey(annot, "CA");
  if (ok) *opacity = 1;
  else if (FPDFAnnot_GetValueType(annot, "CA") == FPDF_OBJECT_NUMBER && FPDFAnnot_GetNumberValue(annot, "CA", opacity))
    ok = 1, *opacity = *opacity < 0 ? 0 : *opacity > 1 ? 1 : *opacity;
  epdf_unlock();
  return ok;
}

/* /BS is a dictionary, which the public API cannot read: solid, with the width of /Border, which
   PDFium draws with, or else the PDF default of 1. */
FPDF_EXPORT int EPDFAnnot_GetBorderStyle(FPDF_ANNOTATION annot, float *width) {
  float h, v;
  epdf_lock();
  if (!FPDFAnnot_GetBorder(annot, &h, &v, width)) *width = 1;
  epdf_unlock();
  return 1; /* solid */
}

/* The dash array of /BS, the border effect /BE and the insets /RD cannot be read. */
FPDF_EXPORT unsigned int EPDFAnnot_GetBorderDashPatternCount(FPDF_ANNOTATION annot) { return 0; }
FPDF_EXPORT int EPDFAnnot_GetBorderDashPattern(FPDF_ANNOTATION annot, float *dash, unsigned int count) { return 0; }
FPDF_EXPORT int EPDFAnnot_GetBorderEffect(FPDF_ANNOTATION annot, float *intensity) { return 0; }
FPDF_EXPORT int EPDFAnnot_GetRectangleDifferences(FPDF_ANNOTATION annot, float *l, float *b, float *r, float *t) {
  *l = *b = *r = *t = 0;
  return 0;
}

/* /Q: 0 left, 1 centred, 2 right. */
FPDF_EXPORT int EPDFAnnot_GetTextAlignment(FPDF_ANNOTATION annot) {
  float q;
  epdf_lock();
  int ok = FPDFAnnot_GetValueType(annot, "Q") == FPDF_OBJECT_NUMBER && FPDFAnnot_GetNumberValue(annot, "Q", &q);
  epdf_unlock();
  return ok ? (int)q : 0;
}

/* /C or /IC, written by PDFium together with /CA: the opacity set for this annotation, else the
   one it has. Like every colour setter here, it fails once an appearance stream exists. */
FPDF_EXPORT int EPDFAnnot_SetColor(FPDF_ANNOTATION annot, int type, unsigned int r, unsigned int g, unsigned int b) {
  float ca;
  epdf_lock();
  struct made *m = made_of(annot);
  int alpha = m && m->alpha >= 0 ? m->alpha
              : FPDFAnnot_GetValueType(annot, "CA") == FPDF_OBJECT_NUMBER && FPDFAnnot_GetNumberValue(annot, "CA", &ca)
                  ? (int)(ca * 255 + 0.5f) : 255;
  int ok = FPDFAnnot_SetColor(annot, type, r, g, b, alpha);
  epdf_unlock();
  return ok;
}

/* No key can be removed: succeeds when there is nothing to clear, as on a new annotation. */
FPDF_EXPORT int EPDFAnnot_ClearColor(FPDF_ANNOTATION annot, int type) {
  epdf_lock();
  int ok = !FPDFAnnot_HasKey(annot, type ? "IC" : "C");
  epdf_unlock();
  return ok;
}

FPDF_EXPORT int EPDFAnnot_ClearRectangleDifferences(FPDF_ANNOTATION annot) {
  epdf_lock();
  int ok = !FPDFAnnot_HasKey(annot, "RD");
  epdf_unlock();
  return ok;
}

/* /CA: PDFium writes it only with a colour, so an existing /C or /IC is written again with it;
   otherwise it waits for the next EPDFAnnot_SetColor on this annotation. */
FPDF_EXPORT int EPDFAnnot_SetOpacity(FPDF_ANNOTATION annot, float opacity) {
  unsigned int r, g, b, a;
  int alpha = opacity <= 0 ? 0 : opacity >= 1 ? 255 : (int)(opacity * 255 + 0.5f), ok = 0;
  epdf_lock();
  struct made *m = made_of(annot);
  if (m) m->alpha = alpha;
  for (int type = 0; type < 2 && !ok; type++)
    if (FPDFAnnot_HasKey(annot, type ? "IC" : "C") && FPDFAnnot_GetColor(annot, type, &r, &g, &b, &a))
      ok = FPDFAnnot_SetColor(annot, type, r, g, b, alpha);
  epdf_unlock();
  return ok || m;
}

/* /Border [0 0 w], which PDFium draws with, instead of /BS: the dashed style is not written. */
FPDF_EXPORT int EPDFAnnot_SetBorderStyle(FPDF_ANNOTATION annot, int style, float width) {
  epdf_lock();
  int ok = FPDFAnnot_SetBorder(annot, 0, 0, width);
  epdf_unlock();
  return ok;
}

/* Dash arrays, the cloudy border effect, line endings, /Q, /Rotate, /CL, /IT (all names, numbers or
   arrays) and the appearance matrix cannot be written. */
FPDF_EXPORT int EPDFAnnot_SetBorderDashPattern(FPDF_ANNOTATION annot, const float *dash, unsigned int count) { return 0; }
FPDF_EXPORT int EPDFAnnot_SetBorderDashArray(FPDF_ANNOTATION annot, const float *dash, unsigned int count) { return 0; }
FPDF_EXPORT int EPDFAnnot_SetBorderEffect(FPDF_ANNOTATION annot, float intensity) { return 0; }
FPDF_EXPORT int EPDFAnnot_SetLineEndings(FPDF_ANNOTATION annot, int start, int end) { return 0; }
FPDF_EXPORT int EPDFAnnot_SetTextAlignment(FPDF_ANNOTATION annot, int alignment) { return 0; }
FPDF_EXPORT int EPDFAnnot_SetRotate(FPDF_ANNOTATION annot, float rotation) { return 0; }
FPDF_EXPORT int EPDFAnnot_SetCalloutLine(FPDF_ANNOTATION annot, const FS_POINTF *points, unsigned int count) { return 0; }
FPDF_EXPORT int EPDFAnnot_SetIntent(FPDF_ANNOTATION annot, const char *intent) { return 0; }
FPDF_EXPORT int EPDFAnnot_SetAPMatrix(FPDF_ANNOTATION annot, int mode, const FS_MATRIX *matrix) { return 0; }

/* References between annotations (/IRT) cannot be written. */
FPDF_EXPORT int EPDFAnnot_SetLinkedAnnot(FPDF_ANNOTATION annot, const char *key, FPDF_ANNOTATION linked) { return 0; }

/* The polygon's or polyline's points, as the stroke of its Ink stand-in; a FreeText's callout
   vertices cannot be written. */
FPDF_EXPORT int EPDFAnnot_SetVertices(FPDF_ANNOTATION annot, const FS_POINTF *points, unsigned int count) {
  epdf_lock();
  int s = surrogate_of(annot);
  int ok = (s == FPDF_ANNOT_POLYGON || s == FPDF_ANNOT_POLYLINE) && set_stroke(annot, points, count, s == FPDF_ANNOT_POLYGON);
  epdf_unlock();
  return ok;
}

/* The line's two points, as the stroke of its Ink stand-in. */
FPDF_EXPORT int EPDFAnnot_SetLine(FPDF_ANNOTATION annot, const FS_POINTF *start, const FS_POINTF *end) {
  FS_POINTF p[2] = {*start, *end};
  epdf_lock();
  int ok = surrogate_of(annot) == FPDF_ANNOT_LINE && set_stroke(annot, p, 2, 0);
  epdf_unlock();
  return ok;
}

/* /DA for a standard font, as "/Helv 12 Tf 1 0 0 rg". */
FPDF_EXPORT int EPDFAnnot_SetDefaultAppearance(FPDF_ANNOTATION annot, int font, float size, unsigned int r,
                                               unsigned int g, unsigned int b) {
  char da[96], *p = da;
  unsigned short w[96];
  if (font < 0 || font > 13) return 0;
  p += sprintf(p, "/%s ", da_fonts[font]);
  p = put_num(p, size), p += sprintf(p, " Tf ");
  p = put_num(p, r / 255.f), *p++ = ' ';
  p = put_num(p, g / 255.f), *p++ = ' ';
  p = put_num(p, b / 255.f), sprintf(p, " rg");
  widen(da, w);
  epdf_lock();
  int ok = FPDFAnnot_SetStringValue(annot, "DA", w);
  epdf_unlock();
  return ok;
}

/* PDFium makes a missing appearance stream, into the document, for the annotations of a page that
   it draws with FPDF_ANNOT (Square, Circle, Ink, Highlight, Underline, StrikeOut, FreeText among
   them): the page is drawn into one pixel, away from its content. Its text boxes always get a
   border 1 point wide in the text's colour (it reads the width from /BS alone, which the public
   API cannot write), and their text needs the font resources that only PDFium's generator writes
   (FPDFAnnot_SetAP writes none). So a text box is made at 1/w times its size, where that border
   is as wide as /Border asks; one without a border is made 10000 times larger and 2^26 points
   away, where a float can't tell a point and the border's inner edge is its outer one. Its /Rect
   runs right to left there, so that the two edges turn opposite ways and cancel out when edges
   are smoothed. Every reader fits the appearance back into /Rect. */
FPDF_EXPORT int EPDFAnnot_GenerateAppearance(FPDF_ANNOTATION annot) {
  FS_RECTF r, big;
  unsigned short da[256];
  float h, v, w = 1, size;
  int font;
  unsigned int cr, cg, cb;
  epdf_lock();
  struct made *m = made_of(annot);
  if (m && !FPDFAnnot_HasKey(annot, "AP")) {
    int text = FPDFAnnot_GetSubtype(annot) == FPDF_ANNOT_FREETEXT && FPDFAnnot_GetRect(annot, &r) &&
               FPDFAnnot_GetStringValue(annot, "DA", da, sizeof da) <= sizeof da &&
               EPDFAnnot_GetDefaultAppearance(annot, &font, &size, &cr, &cg, &cb) && font >= 0;
    if (text) {
      FPDFAnnot_GetBorder(annot, &h, &v, &w);
      float k = w > 0 ? 1 / w : 10000, x = w > 0 ? r.left : 0x1p26f, y = w > 0 ? r.bottom : 0x1p26f;
      big = (FS_RECTF){x + (r.right - r.left) * k, y + (r.top - r.bottom) * k, x, y};
      EPDFAnnot_SetDefaultAppearance(annot, font, size * k, cr, cg, cb);
      FPDFAnnot_SetRect(annot, &big);
    }
    FPDF_BITMAP bitmap = FPDFBitmap_Create(1, 1, 0);
    if (bitmap) {
      FPDF_RenderPageBitmap(bitmap, m->page, -2, -2, 1, 1, 0, FPDF_ANNOT);
      FPDFBitmap_Destroy(bitmap);
    }
    if (text) {
      FPDFAnnot_SetRect(annot, &r);
      FPDFAnnot_SetStringValue(annot, "DA", da);
    }
  }
  int ok = FPDFAnnot_HasKey(annot, "AP");
  epdf_unlock();
  return ok;
}

/* Destinations and GoTo actions cannot be made: page links get no action. */
FPDF_EXPORT FPDF_DEST EPDFDest_CreateXYZ(FPDF_PAGE page, int hasLeft, float left, int hasTop, float top,
                                         int hasZoom, float zoom) { return NULL; }
FPDF_EXPORT FPDF_ACTION EPDFAction_CreateGoTo(FPDF_DOCUMENT doc, FPDF_DEST dest) { return NULL; }

/* A URI action can be written only onto a link annotation (FPDFAnnot_SetURI): this hands out a
   token holding the URI, which EPDFAnnot_SetAction writes and frees. */
struct uri {
  struct uri *next;
  char text[];
};
static struct uri *uris;

FPDF_EXPORT FPDF_ACTION EPDFAction_CreateURI(FPDF_DOCUMENT doc, const char *uri) {
  struct uri *u = malloc(sizeof *u + strlen(uri) + 1);
  if (!u) return NULL;
  strcpy(u->text, uri);
  epdf_lock();
  u->next = uris, uris = u;
  epdf_unlock();
  return (FPDF_ACTION)u;
}

FPDF_EXPORT int EPDFAnnot_SetAction(FPDF_ANNOTATION annot, FPDF_ACTION action) {
  int ok = 0;
  epdf_lock();
  for (struct uri **p = &uris; *p; p = &(*p)->next)
    if (*p == (struct uri *)action) {
      struct uri *u = *p;
      *p = u->next;
      ok = FPDFAnnot_SetURI(annot, u->text);
      free(u);
      break;
    }
  epdf_unlock();
  return ok;
}
