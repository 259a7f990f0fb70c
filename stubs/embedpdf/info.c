/* Stand-in for the "embedpdf" PDFium build (see embedpdf.c): the document information entries that
   EPDF_SetMetaText sets. The public API writes no information dictionary, so the entries are kept
   here per document until it is saved: FPDF_SaveAsCopy's file then gets a new information
   dictionary, the old one's entries with these set, placed before its cross-reference table, which
   gains the new object's line. Only a file of one section (no /Prev, no /Encrypt), as PDFium writes
   a whole document, is changed; any other is written as PDFium made it. The same reading of
   PDFium's output finds a page's object number. */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "embedpdf.h"

struct entry {
  struct entry *next;
  FPDF_DOCUMENT doc;
  char key[32];
  char *value; /* a PDF hex string, UTF-16BE */
};
static struct entry *entries;

static struct entry *entry_of(FPDF_DOCUMENT doc, const char *key, size_t n) {
  struct entry *e = entries;
  while (e && !(e->doc == doc && strlen(e->key) == n && !memcmp(e->key, key, n))) e = e->next;
  return e;
}

FPDF_EXPORT int EPDF_SetMetaText(FPDF_DOCUMENT doc, const char *tag, FPDF_WIDESTRING value) {
  size_t n = 0;
  while (value[n]) n++;
  char *hex = malloc(n * 4 + 7), *p = hex;
  if (!hex || strlen(tag) >= sizeof entries->key) return free(hex), 0;
  p += sprintf(p, "<FEFF");
  for (size_t i = 0; i < n; i++) p += sprintf(p, "%04X", value[i]);
  strcpy(p, ">");
  epdf_lock();
  struct entry *e = entry_of(doc, tag, strlen(tag));
  if (!e && (e = calloc(1, sizeof *e))) e->doc = doc, strcpy(e->key, tag), e->next = entries, entries = e;
  if (e) free(e->value), e->value = hex;
  else free(hex);
  epdf_unlock();
  return e != NULL;
}

void FPDF_CloseDocument(FPDF_DOCUMENT doc) {
  epdf_lock();
  EPDF_REAL(FPDF_CloseDocument);
  for (struct entry **p = &entries; *p;)
    if ((*p)->doc == doc) {
      struct entry *e = *p;
      *p = e->next;
      free(e->value), free(e);
    } else p = &(*p)->next;
  real(doc);
  epdf_unlock();
}

/* PDF syntax, enough to walk PDFium's own output: white space, then the end of the object at p. */
static const char *ws(const char *p, const char *e) {
  while (p < e && strchr(" \t\r\n\f", *p) && *p) p++;
  return p;
}

static const char *skip(const char *p, const char *e) {
  if (p >= e) return e;
  if (*p == '(') {
    for (int depth = 0; p < e; p++)
      if (*p == '\\') p++;
      else if (*p == '(') depth++;
      else if (*p == ')' && !--depth) return p + 1;
    return e;
  }
  if (*p == '[' || (*p == '<' && p + 1 < e && p[1] == '<')) {
    char close = *p == '[' ? ']' : '>';
    for (p = ws(p + (close == '>' ? 2 : 1), e); p < e && *p != close; p = ws(skip(p, e), e)) {}
    return p + (close == '>' ? 2 : 1) > e ? e : p + (close == '>' ? 2 : 1);
  }
  if (*p == '<') {
    const char *q = memchr(p, '>', e - p);
    return q ? q + 1 : e;
  }
  for (p++; p < e && !strchr(" \t\r\n\f()<>[]{}/%", *p); p++) {}
  return p;
}

/* A dictionary value's end: one object, or "n g R". */
static const char *value_end(const char *v, const char *e) {
  const char *end = skip(v, e), *g = ws(end, e), *r;
  if (*v >= '0' && *v <= '9' && g < e && *g >= '0' && *g <= '9' && (r = ws(skip(g, e), e)) < e && *r == 'R') return r + 1;
  return end;
}

/* The value of `key` in the dictionary at d ("<<"), as [*v, end); NULL when it has none. */
static const char *get(const char *d, const char *e, const char *key, const char **v) {
  for (const char *p = ws(d + 2, e), *k; p < e && *p == '/'; p = ws(p, e)) {
    int match = (size_t)((k = skip(p, e)) - p - 1) == strlen(key) && !memcmp(p + 1, key, k - p - 1);
    *v = ws(k, e), p = value_end(*v, e);
    if (match) return p;
  }
  return NULL;
}

/* Object num's offset in the cross-reference table at x ("xref"), which ends at t; -1 if none. */
static long offset_of(const char *x, const char *t, long num) {
  x = ws(x + 4, t);
  while (x < t && *x >= '0' && *x <= '9') {
    char *q;
    long first = strtol(x, &q, 10), count = strtol(q, &q, 10);
    x = ws(q, t);
    if (num >= first && num < first + count) return strtol(x + 20 * (num - first), NULL, 10);
    x = ws(x + 20 * count, t);
  }
  return -1;
}

/* The dictionary of the object that the reference at r names, in the file b whose one cross-reference
   table is at xref and ends at trailer; NULL when it is not one. */
static const char *dict_of(const char *b, const char *e, long xref, const char *trailer, const char *r) {
  long off = offset_of(b + xref, trailer, strtol(r, NULL, 10));
  const char *o = off > 0 && off < xref ? ws(skip(ws(skip(ws(skip(b + off, e), e), e), e), e), e) : e;
  return o + 1 < e && o[0] == '<' && o[1] == '<' ? o : NULL;
}

/* The file b with the document's entries, into f; 0 when it is not a file of one section. */
static int with_info(FPDF_DOCUMENT doc, const char *b, size_t len, FILE *f) {
  const char *e = b + len, *s = e - 9, *t, *v, *end, *root, *root_end, *id = NULL, *id_end = NULL, *info = NULL;
  while (s > b && memcmp(s, "startxref", 9)) s--;
  long xref = s > b ? strtol(s + 9, NULL, 10) : 0, size;
  if (xref <= 0 || (size_t)xref + 4 >= len || memcmp(b + xref, "xref", 4)) return 0;
  const char *trailer = memmem(b + xref, e - (b + xref), "trailer", 7);
  if (!trailer || *(t = ws(trailer + 7, e)) != '<' || get(t, e, "Prev", &v) || get(t, e, "Encrypt", &v) ||
      !get(t, e, "Size", &v) || (size = strtol(v, NULL, 10)) <= 0 || !(root_end = get(t, e, "Root", &root)))
    return 0;
  if ((id_end = get(t, e, "ID", &v))) id = v;
  if (get(t, e, "Info", &v)) info = dict_of(b, e, xref, trailer, v);
  /* The objects, then the new dictionary where the table stood. */
  fwrite(b, 1, xref, f);
  fprintf(f, "%ld 0 obj\n<<", size);
  for (const char *p = info ? ws(info + 2, e) : e, *k; p < e && *p == '/'; p = ws(end, e)) {
    end = value_end(ws(k = skip(p, e), e), e);
    if (!entry_of(doc, p + 1, k - p - 1)) fputc(' ', f), fwrite(p, 1, end - p, f);
  }
  for (struct entry *n = entries; n; n = n->next)
    if (n->doc == doc) fprintf(f, " /%s %s", n->key, n->value);
  fprintf(f, " >>\nendobj\n");
  long at = ftell(f);
  /* The old table with a line for the new object, and a trailer that points at it. */
  fwrite(b + xref, 1, trailer - (b + xref), f);
  fprintf(f, "%ld 1\r\n%010ld 00000 n\r\ntrailer\n<< /Size %ld /Root %.*s /Info %ld 0 R", size, xref, size + 1,
          (int)(root_end - root), root, size);
  if (id) fprintf(f, " /ID %.*s", (int)(id_end - id), id);
  fprintf(f, " >>\nstartxref\n%ld\n%%%%EOF\n", at);
  return 1;
}

struct out {
  FPDF_FILEWRITE sink;
  FILE *file;
};

static int put(FPDF_FILEWRITE *w, const void *data, unsigned long size) {
  return fwrite(data, 1, size, ((struct out *)w)->file) == size;
}

/* Wrapped here rather than by locked.py: a document with entries is written to memory first. */
FPDF_BOOL FPDF_SaveAsCopy(FPDF_DOCUMENT doc, FPDF_FILEWRITE *to, FPDF_DWORD flags) {
  char *made = NULL, *out = NULL;
  size_t made_len = 0, out_len = 0;
  FPDF_BOOL ok;
  epdf_lock();
  EPDF_REAL(FPDF_SaveAsCopy);
  struct entry *n = entries;
  while (n && n->doc != doc) n = n->next;
  struct out o = {{1, put}, n ? open_memstream(&made, &made_len) : NULL};
  if (!o.file) ok = real(doc, to, flags);
  else {
    ok = real(doc, &o.sink, flags);
    fclose(o.file);
    FILE *f = ok ? open_memstream(&out, &out_len) : NULL;
    int changed = f && with_info(doc, made, made_len, f);
    if (f) fclose(f);
    ok = ok && (changed ? to->WriteBlock(to, out, out_len) : to->WriteBlock(to, made, made_len));
    free(made), free(out);
  }
  epdf_unlock();
  return ok;
}

/* The object number of page `index`. The public API names no object, but PDFium keeps the file's
   numbers when it writes a whole document, so its own output is walked from /Root through /Pages
   and /Kids, a node's /Count telling how many pages lie under it. 0 when it cannot be found. */
FPDF_EXPORT unsigned int EPDFDoc_GetPageObjectNumberByIndex(FPDF_DOCUMENT doc, int index) {
  char *b = NULL;
  size_t len = 0;
  long num = 0, xref = 0;
  epdf_lock();
  EPDF_REAL(FPDF_SaveAsCopy);
  struct out o = {{1, put}, open_memstream(&b, &len)};
  int ok = o.file && real(doc, &o.sink, 0);
  if (o.file) fclose(o.file);
  epdf_unlock();
  const char *e = b + len, *s = e - 9, *t, *v, *r = NULL, *node, *trailer = NULL;
  while (ok && s > b && memcmp(s, "startxref", 9)) s--;
  if (ok && s > b && (xref = strtol(s + 9, NULL, 10)) > 0 && (size_t)xref + 4 < len && !memcmp(b + xref, "xref", 4))
    trailer = memmem(b + xref, e - (b + xref), "trailer", 7);
  if (trailer && *(t = ws(trailer + 7, e)) == '<' && get(t, e, "Root", &v) && (node = dict_of(b, e, xref, trailer, v)))
    if (get(node, e, "Pages", &v)) r = v;
  /* Down the tree, into the kid whose pages hold the index; at most 64 levels, which also ends a
     damaged tree that holds itself. */
  for (int depth = 0; r && depth < 64 && (node = dict_of(b, e, xref, trailer, r)); depth++) {
    if (!get(node, e, "Kids", &v)) {
      if (index == 0) num = strtol(r, NULL, 10);
      break;
    }
    const char *next = NULL, *c;
    for (const char *p = ws(v + 1, e); p < e && *p != ']' && !next; p = ws(value_end(p, e), e)) {
      const char *kid = dict_of(b, e, xref, trailer, p);
      long count = kid && get(kid, e, "Kids", &c) && get(kid, e, "Count", &c) ? strtol(c, NULL, 10) : 1;
      if (index < count) next = p;
      else index -= count;
    }
    r = next;
  }
  free(b);
  return num;
}
