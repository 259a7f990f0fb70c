/* Stand-in for the "embedpdf" PDFium build that the C# binds (Native/Pdfium.cs). No registry serves
   that build, so this small library adds its EPDF* functions over stock PDFium's public API, each
   written from what its callers in the C# need, and runs every PDFium call under one process-wide
   recursive lock (the FPDF* ones through the wrappers that locked.py generates). Where the public
   API cannot do the work, a function returns what lets its caller go on; the README says what is
   lost. This file: the lock, threads, documents and pages, outlines, pictures; annot.c: annotations;
   info.c: the document information and the object numbers of pages and annotations. */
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

/* Glyph-level redaction has no public call. */
FPDF_EXPORT int EPDFText_RedactInRect(FPDF_PAGE page, const FS_RECTF *rect, int recurseForms, int drawBlackBoxes) { return 0; }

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
