/* Stand-in for the "embedpdf" PDFium build that the C# binds (Native/Pdfium.cs). No registry serves
   that build, so this small library adds its EPDF* functions over stock PDFium's public API, each
   written from what its callers in the C# need, and runs every PDFium call under one process-wide
   recursive lock (the FPDF* ones through the wrappers that locked.py generates). Where the public
   API cannot do the work, a function returns what lets its caller go on; the README says what is
   lost. This file: the lock, threads, documents and pages, text redaction, outlines, pictures;
   annot.c: annotations; info.c: the document information, the pages loaded, and the object numbers
   of pages and annotations. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <png.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include "embedpdf.h"

static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;

void epdf_lock(void) { pthread_mutex_lock(&lock); }
void epdf_unlock(void) { pthread_mutex_unlock(&lock); }

void *epdf_real(const char *name) {
  static void *pdfium; /* already loaded: this library links to it */
  if (!pdfium) pdfium = dlopen("libpdfium.so", RTLD_NOW | RTLD_NOLOAD);
  return dlsym(pdfium, name);
}

/* Every thread that calls PDFium starts with this. PDFium is set up once and never torn down, so
   no thread that ends can pull it from under the others; its state is process-wide, hence the lock. */
FPDF_EXPORT void EPDF_InitThread(void) {
  static int ready;
  epdf_lock();
  if (!ready) {
    FPDF_LIBRARY_CONFIG config = {.version = 2};
    FPDF_InitLibraryWithConfig(&config);
    ready = 1;
  }
  epdf_unlock();
}

/* Nothing is kept per thread. */
FPDF_EXPORT void EPDF_ShutdownThread(void) {}

/* The page's boxes, /Rotate and /UserUnit without loading it: the public API reads none of them
   without a loaded page, so these fail and the callers take their loaded-page path (PageGeometry.Of),
   whose results are the same; /UserUnit then counts as 1. */
FPDF_EXPORT int EPDF_GetPageBoxByIndex(FPDF_DOCUMENT doc, int index, int boxType, FS_RECTF *box) { return 0; }
FPDF_EXPORT int EPDF_GetPageRotateByIndex(FPDF_DOCUMENT doc, int index, int *rotate) { return 0; }
FPDF_EXPORT int EPDF_GetPageUserUnitByIndex(FPDF_DOCUMENT doc, int index, float *userUnit) { return 0; }

/* A stretch of letters kept: its text object and the letters (UTF-16, as FPDFText_SetText takes
   them) that it must read as. */
struct piece {
  FPDF_PAGEOBJECT obj;
  unsigned short *text;
};

/* The text page's letters at[from..to) as a text object whose first letter's origin is where that
   letter was: `o` itself, or when `o` is NULL a new object in the font, size, matrix, colours and
   render mode of `like`, put on the page just after it (`like` stands at `index` among the page's
   objects). obj is NULL when none can be made. */
static struct piece cut(FPDF_PAGE page, FPDF_PAGEOBJECT o, FPDF_PAGEOBJECT like, int index, FPDF_TEXTPAGE tp,
                        const int *at, int from, int to) {
  unsigned short *w = malloc(sizeof *w * (2 * (to - from) + 1)), *p = w;
  FPDF_DOCUMENT doc = epdf_doc_of(page);
  float size;
  if (!o && doc && FPDFTextObj_GetFontSize(like, &size))
    o = FPDFPageObj_CreateTextObj(doc, FPDFTextObj_GetFont(like), size);
  FS_MATRIX m;
  double x, y;
  if (!w || !o || !FPDFPageObj_GetMatrix(like, &m) || !FPDFText_GetCharOrigin(tp, at[from], &x, &y)) {
    if (o && o != like) FPDFPageObj_Destroy(o);
    free(w);
    return (struct piece){NULL, NULL};
  }
  for (int k = from; k < to; k++) {
    unsigned int u = FPDFText_GetUnicode(tp, at[k]);
    if (u > 0xFFFF) *p++ = 0xD800 + ((u - 0x10000) >> 10), u = 0xDC00 + (u & 0x3FF);
    *p++ = u;
  }
  *p = 0;
  FPDFText_SetText(o, w);
  m.e = (float)x, m.f = (float)y;
  FPDFPageObj_SetMatrix(o, &m);
  if (o != like) {
    unsigned int r, g, b, a;
    if (FPDFPageObj_GetFillColor(like, &r, &g, &b, &a)) FPDFPageObj_SetFillColor(o, r, g, b, a);
    if (FPDFPageObj_GetStrokeColor(like, &r, &g, &b, &a)) FPDFPageObj_SetStrokeColor(o, r, g, b, a);
    FPDFTextObj_SetTextRenderMode(o, FPDFTextObj_GetTextRenderMode(like));
    FPDFPage_InsertObjectAtIndex(page, o, index + 1);
  }
  return (struct piece){o, w};
}

/* The same letters, leaving out the spaces and line ends that text pages add between words. */
static int same_letters(const unsigned short *a, const unsigned short *b) {
  for (;; a++, b++) {
    while (*a == ' ' || *a == '\r' || *a == '\n') a++;
    while (*b == ' ' || *b == '\r' || *b == '\n') b++;
    if (*a != *b) return 0;
    if (!*a) return 1;
  }
}

/* Takes the page's own text inside `rect` off the page: the letters whose boxes' centres lie in
   it. A text object all inside goes; one partly inside is cut into the stretches of letters
   outside, each starting where its first letter was. The public API writes no kerning or spacing
   into a text object, so the later letters of a stretch may sit a little off their old places,
   and a stretch that its font does not write back as the same letters goes too. Text inside forms
   and black boxes are not done: the only caller asks for neither. Answers 1 when text was taken
   off. */
FPDF_EXPORT int EPDFText_RedactInRect(FPDF_PAGE page, const FS_RECTF *rect, int recurseForms, int drawBlackBoxes) {
  epdf_lock();
  FPDF_TEXTPAGE tp = FPDFText_LoadPage(page);
  int n = tp ? FPDFText_CountChars(tp) : 0, count = FPDFPage_CountObjects(page), gone = 0, kept = 0, changed = 0;
  int *at = malloc(sizeof *at * (n + 1)), *in = malloc(sizeof *in * (n + 1));
  FPDF_PAGEOBJECT *removed = malloc(sizeof *removed * (count + n + 1));
  struct piece *pieces = malloc(sizeof *pieces * (n + 1));
  /* From the last object down, so that what is removed or added leaves the ones still to come. */
  for (int j = count - 1; j >= 0 && at && in && removed && pieces; j--) {
    FPDF_PAGEOBJECT o = FPDFPage_GetObject(page, j);
    float l, b, r, t;
    if (FPDFPageObj_GetType(o) != FPDF_PAGEOBJ_TEXT || !FPDFPageObj_GetBounds(o, &l, &b, &r, &t) ||
        r < rect->left || l > rect->right || t < rect->bottom || b > rect->top)
      continue;
    int k = 0, inside = 0;
    for (int i = 0; i < n; i++) {
      FS_RECTF c;
      if (FPDFText_IsGenerated(tp, i) || FPDFText_GetTextObject(tp, i) != o) continue;
      float x = 0, y = 0;
      if (FPDFText_GetLooseCharBox(tp, i, &c)) x = (c.left + c.right) / 2, y = (c.top + c.bottom) / 2;
      in[k] = x >= rect->left && x <= rect->right && y >= rect->bottom && y <= rect->top;
      inside += in[k];
      at[k++] = i;
    }
    if (!inside) continue;
    changed = 1;
    /* The first stretch kept stays in the object itself, so its clip and graphics state stay too. */
    int first = 0;
    for (int s = 0, e; s < k; s = e) {
      for (e = s; e < k && in[e] == in[s]; e++) {}
      if (in[s]) continue;
      struct piece p = cut(page, first ? NULL : o, o, j, tp, at, s, e);
      if (p.obj) first |= p.obj == o, pieces[kept++] = p;
    }
    if (!first && FPDFPage_RemoveObject(page, o)) removed[gone++] = o;
  }
  if (tp) FPDFText_ClosePage(tp);
  /* Each piece is read back from the changed page. */
  tp = kept ? FPDFText_LoadPage(page) : NULL;
  for (int i = 0; i < kept; i++) {
    unsigned long len = tp ? FPDFTextObj_GetText(pieces[i].obj, tp, NULL, 0) : 0;
    unsigned short *back = len >= 2 ? malloc(len) : NULL;
    if ((!back || FPDFTextObj_GetText(pieces[i].obj, tp, back, len) != len || !same_letters(back, pieces[i].text)) &&
        FPDFPage_RemoveObject(page, pieces[i].obj))
      removed[gone++] = pieces[i].obj;
    free(back), free(pieces[i].text);
  }
  if (tp) FPDFText_ClosePage(tp);
  for (int i = 0; i < gone; i++) FPDFPageObj_Destroy(removed[i]);
  free(at), free(in), free(removed), free(pieces);
  if (changed) FPDFPage_GenerateContent(page);
  epdf_unlock();
  return changed;
}

/* Outline items are read-only in the public API (FPDFBookmark_*): items are deleted and added in
   info.c, which writes them at save; these two, which only unreached code calls, are not made. */
FPDF_EXPORT int EPDFOutline_SetAction(FPDF_DOCUMENT doc, unsigned int objnum, FPDF_ACTION action) { return 0; }
FPDF_EXPORT unsigned int EPDFOutline_CreateItem(FPDF_DOCUMENT doc, unsigned int objnum, unsigned int parent,
                                                unsigned int after, FPDF_WIDESTRING title) { return 0; }

static int read_block(void *data, unsigned long pos, unsigned char *buf, unsigned long size) {
  memcpy(buf, (const unsigned char *)data + pos, size);
  return 1;
}

/* The JPEG bytes go into the image object as they are (DCTDecode); PDFium copies them. */
FPDF_EXPORT int EPDFImageObj_SetJpeg(FPDF_PAGE *pages, int count, FPDF_PAGEOBJECT imageObj,
                                     const unsigned char *data, unsigned int size) {
  FPDF_FILEACCESS file = {size, read_block, (void *)data};
  epdf_lock();
  int ok = FPDFImageObj_LoadJpegFileInline(pages, count, imageObj, &file);
  epdf_unlock();
  return ok;
}

/* PDFium reads no PNG: libpng decodes it to BGR, or BGRA when it has transparency, which PDFium
   keeps as the image's soft mask. */
FPDF_EXPORT int EPDFImageObj_SetPng(FPDF_PAGE *pages, int count, FPDF_PAGEOBJECT imageObj,
                                    const unsigned char *data, unsigned int size) {
  png_image png = {.version = PNG_IMAGE_VERSION};
  if (!png_image_begin_read_from_memory(&png, data, size)) return 0;
  int alpha = png.format & PNG_FORMAT_FLAG_ALPHA;
  png.format = alpha ? PNG_FORMAT_BGRA : PNG_FORMAT_BGR;
  unsigned char *pixels = malloc(PNG_IMAGE_SIZE(png));
  if (!pixels || !png_image_finish_read(&png, NULL, pixels, 0, NULL)) {
    png_image_free(&png);
    free(pixels);
    return 0;
  }
  epdf_lock();
  FPDF_BITMAP bitmap = FPDFBitmap_CreateEx(png.width, png.height, alpha ? FPDFBitmap_BGRA : FPDFBitmap_BGR,
                                           pixels, PNG_IMAGE_ROW_STRIDE(png));
  int ok = bitmap && FPDFImageObj_SetBitmap(pages, count, imageObj, bitmap);
  if (bitmap) FPDFBitmap_Destroy(bitmap);
  epdf_unlock();
  free(pixels);
  return ok;
}
