/* Stand-in for the "embedpdf" PDFium build (see embedpdf.c): the document information entries that
   EPDF_SetMetaText sets, and the outline that the EPDFOutline_* calls edit. The public API writes
   neither, so both are kept here per document until it is saved: FPDF_SaveAsCopy's file then gets a
   new information dictionary, the old one's entries with these set, placed before its cross-reference
   table, which gains the new object's line; and, as an update at its end, the items added, in a new
   outline that the catalog points at in place of the old one. Only a file of one section (no /Prev,
   no /Encrypt), as PDFium writes a whole document, is changed; any other is written as PDFium made it.
   The same reading of PDFium's output finds the object numbers of pages and annotations. */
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

static void forget_outline(FPDF_DOCUMENT doc);
static void pages_changed(FPDF_DOCUMENT doc);

void FPDF_CloseDocument(FPDF_DOCUMENT doc) {
  epdf_lock();
  EPDF_REAL(FPDF_CloseDocument);
  for (struct entry **p = &entries; *p;)
    if ((*p)->doc == doc) {
      struct entry *e = *p;
      *p = e->next;
      free(e->value), free(e);
    } else p = &(*p)->next;
  forget_outline(doc);
  pages_changed(doc);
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

/* The object that the reference at r names, in the file b whose one cross-reference table is at xref
   and ends at trailer (e when it has none), and its dictionary (NULL when it is not one). */
static const char *object_of(const char *b, const char *e, long xref, const char *trailer, const char *r) {
  long off = offset_of(b + xref, trailer, strtol(r, NULL, 10));
  return off > 0 && off < xref ? ws(skip(ws(skip(ws(skip(b + off, e), e), e), e), e), e) : e;
}

static const char *dict_of(const char *b, const char *e, long xref, const char *trailer, const char *r) {
  const char *o = object_of(b, e, xref, trailer, r);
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

/* The end of a file of one section: its cross-reference table and trailer, and the trailer's entries. */
struct tail {
  long xref, size;
  const char *trailer, *root, *root_end, *id, *id_end, *info, *info_end;
};

static int tail_of(const char *b, size_t len, struct tail *x) {
  const char *e = b + len, *s = e - 9, *t, *v;
  while (s > b && memcmp(s, "startxref", 9)) s--;
  x->xref = s > b ? strtol(s + 9, NULL, 10) : 0;
  if (x->xref <= 0 || (size_t)x->xref + 4 >= len || memcmp(b + x->xref, "xref", 4)) return 0;
  x->trailer = memmem(b + x->xref, e - (b + x->xref), "trailer", 7);
  if (!x->trailer || *(t = ws(x->trailer + 7, e)) != '<' || get(t, e, "Prev", &v) || get(t, e, "Encrypt", &v) ||
      !get(t, e, "Size", &v) || (x->size = strtol(v, NULL, 10)) <= 0 || !(x->root_end = get(t, e, "Root", &x->root)))
    return 0;
  x->id_end = get(t, e, "ID", &x->id);
  x->info_end = get(t, e, "Info", &x->info);
  return 1;
}

/* The outline items added to documents, each numbered from 1 within its document (0 is the root). */
struct item {
  struct item *next;
  FPDF_DOCUMENT doc;
  unsigned id, parent;
  char *title; /* a PDF hex string, UTF-16BE */
  int page, rgb, flags; /* page -1: no destination; rgb -1: no colour */
  double top, left;
};
static struct item *items, **items_end = &items;

/* The numbers handed out for a document's own items; doc is set once the item is deleted. */
struct mark {
  struct mark *next;
  FPDF_DOCUMENT doc;
  FPDF_BOOKMARK bookmark;
  unsigned num;
};
static struct mark *marks;
static unsigned marked;

static int deleted(FPDF_DOCUMENT doc, FPDF_BOOKMARK b) {
  for (struct mark *m = marks; m; m = m->next)
    if (m->doc == doc && m->bookmark == b) return 1;
  return 0;
}

static struct item *item_of(FPDF_DOCUMENT doc, unsigned id) {
  struct item *i = items;
  while (i && !(i->doc == doc && i->id == id)) i = i->next;
  return i;
}

static void forget_outline(FPDF_DOCUMENT doc) {
  for (struct item **p = &items; *p;)
    if ((*p)->doc == doc) {
      struct item *i = *p;
      *p = i->next;
      free(i->title), free(i);
    } else p = &(*p)->next;
  for (items_end = &items; *items_end; items_end = &(*items_end)->next) {}
  for (struct mark **p = &marks; *p;)
    if ((*p)->doc == doc) {
      struct mark *m = *p;
      *p = m->next;
      free(m);
    } else p = &(*p)->next;
}

FPDF_EXPORT unsigned int EPDFOutline_GetObjectNumber(FPDF_BOOKMARK bookmark) {
  epdf_lock();
  struct mark *m = marks;
  while (m && m->bookmark != bookmark) m = m->next;
  if (!m && bookmark && (m = calloc(1, sizeof *m))) m->bookmark = bookmark, m->num = ++marked, m->next = marks, marks = m;
  unsigned num = m ? m->num : 0;
  epdf_unlock();
  return num;
}

/* The item leaves the outline that the document shows and that its saved file gets. */
FPDF_EXPORT int EPDFOutline_DeleteItem(FPDF_DOCUMENT doc, unsigned int objnum) {
  epdf_lock();
  struct mark *m = marks;
  while (m && m->num != objnum) m = m->next;
  if (m) m->doc = doc;
  epdf_unlock();
  return m != NULL;
}

/* The root's first item, deleted ones passed over. */
FPDF_BOOKMARK FPDFBookmark_GetFirstChild(FPDF_DOCUMENT doc, FPDF_BOOKMARK bookmark) {
  epdf_lock();
  EPDF_REAL(FPDFBookmark_GetFirstChild);
  FPDF_BOOKMARK b = real(doc, bookmark);
  while (!bookmark && b && deleted(doc, b)) b = FPDFBookmark_GetNextSibling(doc, b);
  epdf_unlock();
  return b;
}

FPDF_EXPORT unsigned int EPDFOutline_AddItem(FPDF_DOCUMENT doc, unsigned int parent, FPDF_WIDESTRING title) {
  size_t n = 0;
  while (title[n]) n++;
  struct item *i = calloc(1, sizeof *i);
  char *hex = malloc(n * 4 + 7), *p = hex;
  if (!i || !hex) return free(i), free(hex), 0;
  p += sprintf(p, "<FEFF");
  for (size_t k = 0; k < n; k++) p += sprintf(p, "%04X", title[k]);
  strcpy(p, ">");
  epdf_lock();
  unsigned id = 0;
  for (struct item *o = items; o; o = o->next)
    if (o->doc == doc) id = o->id;
  *i = (struct item){NULL, doc, id + 1, parent, hex, -1, -1, 0, 0, 0};
  *items_end = i, items_end = &i->next;
  epdf_unlock();
  return i->id;
}

FPDF_EXPORT int EPDFOutline_SetDest(FPDF_DOCUMENT doc, unsigned int item, int page, double top, double left) {
  epdf_lock();
  struct item *i = item_of(doc, item);
  if (i) i->page = page, i->top = top, i->left = left;
  epdf_unlock();
  return i != NULL;
}

FPDF_EXPORT int EPDFOutline_SetColor(FPDF_DOCUMENT doc, unsigned int item, unsigned int rgb) {
  epdf_lock();
  struct item *i = item_of(doc, item);
  if (i) i->rgb = rgb & 0xFFFFFF;
  epdf_unlock();
  return i != NULL;
}

FPDF_EXPORT int EPDFOutline_SetFlags(FPDF_DOCUMENT doc, unsigned int item, int flags) {
  epdf_lock();
  struct item *i = item_of(doc, item);
  if (i) i->flags = flags;
  epdf_unlock();
  return i != NULL;
}

static int outline_edited(FPDF_DOCUMENT doc) {
  for (struct item *i = items; i; i = i->next)
    if (i->doc == doc) return 1;
  for (struct mark *m = marks; m; m = m->next)
    if (m->doc == doc) return 1;
  return 0;
}

/* The object numbers of the pages under the page tree node that r names, in order, into pages. */
static void pages_of(const char *b, const char *e, const struct tail *x, const char *r, long *pages, int *n, int max, int depth) {
  const char *d = dict_of(b, e, x->xref, x->trailer, r), *v;
  if (!d || depth > 30) return;
  if (!get(d, e, "Kids", &v) || *v != '[') {
    if (*n < max) pages[(*n)++] = strtol(r, NULL, 10);
    return;
  }
  for (const char *p = ws(v + 1, e); p < e && *p >= '0' && *p <= '9'; p = ws(value_end(p, e), e))
    pages_of(b, e, x, p, pages, n, max, depth + 1);
}

/* The file b, then an update: the document's items as its outline, the catalog pointing at it. */
static int with_outline(FPDF_DOCUMENT doc, const char *b, size_t len, FILE *f) {
  const char *e = b + len, *v, *end, *catalog;
  struct tail x;
  if (!tail_of(b, len, &x) || !(catalog = dict_of(b, e, x.xref, x.trailer, x.root))) return 0;
  int max = FPDF_GetPageCount(doc), npages = 0, count = 0;
  unsigned ids = 0;
  struct item *fi = NULL, *la = NULL;
  for (struct item *i = items; i; i = i->next)
    if (i->doc == doc) {
      ids = i->id;
      if (i->parent == 0) la = i, fi = fi ? fi : i, count++;
    }
  long first = x.size, *pages = malloc(sizeof(long) * (max > 0 ? max : 1)), *offsets = malloc(sizeof(long) * (ids + 1));
  if (!pages || !offsets) return free(pages), free(offsets), 0;
  if (get(catalog, e, "Pages", &v)) pages_of(b, e, &x, v, pages, &npages, max, 0);
  fwrite(b, 1, len, f);
  if (len && b[len - 1] != '\n') fputc('\n', f);
  /* The root, then each item with its links to its parent, siblings and children. */
  if (count) {
    offsets[0] = ftell(f);
    fprintf(f, "%ld 0 obj\n<< /Type /Outlines /First %ld 0 R /Last %ld 0 R /Count %d >>\nendobj\n", first,
            first + fi->id, first + la->id, count);
  }
  for (struct item *i = items; i; i = i->next) {
    if (i->doc != doc) continue;
    struct item *prev = NULL, *next = NULL, *fc = NULL, *lc = NULL;
    int kids = 0;
    for (struct item *o = items; o; o = o->next) {
      if (o->doc != doc) continue;
      if (o->parent == i->parent && o->id < i->id) prev = o;
      if (o->parent == i->parent && o->id > i->id && !next) next = o;
      if (o->parent == i->id) lc = o, fc = fc ? fc : o, kids++;
    }
    offsets[i->id] = ftell(f);
    fprintf(f, "%ld 0 obj\n<< /Title %s /Parent %ld 0 R", first + i->id, i->title, first + i->parent);
    if (prev) fprintf(f, " /Prev %ld 0 R", first + prev->id);
    if (next) fprintf(f, " /Next %ld 0 R", first + next->id);
    if (kids) fprintf(f, " /First %ld 0 R /Last %ld 0 R /Count %d", first + fc->id, first + lc->id, kids);
    /* A coordinate not given is null: the view keeps it. */
    if (i->page >= 0 && i->page < npages) {
      fprintf(f, " /Dest [%ld 0 R /XYZ", pages[i->page]);
      fprintf(f, i->left == i->left ? " %g" : " null", i->left);
      fprintf(f, i->top == i->top ? " %g null]" : " null null]", i->top);
    }
    if (i->rgb >= 0) fprintf(f, " /C [%g %g %g]", (i->rgb >> 16) / 255.0, (i->rgb >> 8 & 255) / 255.0, (i->rgb & 255) / 255.0);
    if (i->flags) fprintf(f, " /F %d", i->flags);
    fprintf(f, " >>\nendobj\n");
  }
  /* The catalog again, its /Outlines the new one or none. */
  long at = ftell(f), root = strtol(x.root, NULL, 10);
  fprintf(f, "%ld 0 obj\n<<", root);
  for (const char *p = ws(catalog + 2, e), *k; p < e && *p == '/'; p = ws(end, e)) {
    end = value_end(ws(k = skip(p, e), e), e);
    if (k - p - 1 != 8 || memcmp(p + 1, "Outlines", 8)) fputc(' ', f), fwrite(p, 1, end - p, f);
  }
  if (count) fprintf(f, " /Outlines %ld 0 R", first);
  fprintf(f, " >>\nendobj\n");
  long table = ftell(f);
  fprintf(f, "xref\n%ld 1\r\n%010ld 00000 n\r\n", root, at);
  if (count) {
    fprintf(f, "%ld %u\r\n", first, ids + 1);
    for (unsigned k = 0; k <= ids; k++) fprintf(f, "%010ld 00000 n\r\n", offsets[k]);
  }
  fprintf(f, "trailer\n<< /Size %ld /Root %.*s /Prev %ld", count ? first + ids + 1 : first,
          (int)(x.root_end - x.root), x.root, x.xref);
  if (x.info_end) fprintf(f, " /Info %.*s", (int)(x.info_end - x.info), x.info);
  if (x.id_end) fprintf(f, " /ID %.*s", (int)(x.id_end - x.id), x.id);
  fprintf(f, " >>\nstartxref\n%ld\n%%%%EOF\n", table);
  free(pages), free(offsets);
  return 1;
}

/* The file at *b made over by fn, in its place when fn could. */
static void apply(int (*fn)(FPDF_DOCUMENT, const char *, size_t, FILE *), FPDF_DOCUMENT doc, char **b, size_t *len) {
  char *out = NULL;
  size_t out_len = 0;
  FILE *f = open_memstream(&out, &out_len);
  int changed = f && fn(doc, *b, *len, f);
  if (f) fclose(f);
  if (changed) free(*b), *b = out, *len = out_len;
  else free(out);
}

struct out {
  FPDF_FILEWRITE sink;
  FILE *file;
};

static int put(FPDF_FILEWRITE *w, const void *data, unsigned long size) {
  return fwrite(data, 1, size, ((struct out *)w)->file) == size;
}

/* Wrapped here rather than by locked.py: a document with entries or outline edits is written to
   memory first. */
FPDF_BOOL FPDF_SaveAsCopy(FPDF_DOCUMENT doc, FPDF_FILEWRITE *to, FPDF_DWORD flags) {
  char *made = NULL;
  size_t made_len = 0;
  FPDF_BOOL ok;
  epdf_lock();
  EPDF_REAL(FPDF_SaveAsCopy);
  struct entry *n = entries;
  while (n && n->doc != doc) n = n->next;
  int outline = outline_edited(doc);
  struct out o = {{1, put}, n || outline ? open_memstream(&made, &made_len) : NULL};
  if (!o.file) ok = real(doc, to, flags);
  else {
    ok = real(doc, &o.sink, flags);
    fclose(o.file);
    if (ok && n) apply(with_info, doc, &made, &made_len);
    if (ok && outline) apply(with_outline, doc, &made, &made_len);
    ok = ok && to->WriteBlock(to, made, made_len);
    free(made);
  }
  epdf_unlock();
  return ok;
}

/* Object numbers. The public API names no object, but PDFium keeps the file's numbers when it
   writes a whole document, so its own output is walked from /Root through /Pages and /Kids to each
   page, and through the page's /Annots to its annotations (0 for one written in place, which has no
   number; -1 kept for such an annotation that PDFium numbers once it draws the page with its
   annotations, as it does all but popups). Each reading costs a write of the whole document, so what
   one found is kept per document: a page's annotations are read again once it gains or loses one, or
   once such a drawing numbered one, and the whole document once its pages change. */
struct numbers {
  struct numbers *next;
  FPDF_DOCUMENT doc;
  int count;
  long *pages;
  struct annots {
    int count; /* -1: to be read again */
    long *nums;
  } *annots;
};
static struct numbers *numbers;

/* The pages loaded or made, each with its document and index (-1 once its pages moved, or it closed). */
struct loaded {
  struct loaded *next;
  FPDF_PAGE page;
  FPDF_DOCUMENT doc;
  int index;
};
static struct loaded *loaded;

static void forget_numbers(FPDF_DOCUMENT doc) {
  for (struct numbers **p = &numbers; *p;)
    if ((*p)->doc == doc) {
      struct numbers *n = *p;
      *p = n->next;
      for (int i = 0; i < n->count; i++) free(n->annots[i].nums);
      free(n->pages), free(n->annots), free(n);
    } else p = &(*p)->next;
}

/* What the document's pages, or one page's annotations, were read as no longer holds. */
static void pages_changed(FPDF_DOCUMENT doc) {
  forget_numbers(doc);
  for (struct loaded *l = loaded; l; l = l->next)
    if (l->doc == doc) l->index = -1;
}

void epdf_annots_changed(FPDF_PAGE page) {
  struct loaded *l = loaded;
  while (l && l->page != page) l = l->next;
  for (struct numbers *n = numbers; l && n; n = n->next)
    if (n->doc == l->doc && l->index >= 0 && l->index < n->count) n->annots[l->index].count = -1;
}

/* The page drawn with flags: with its annotations, it numbers those written in place. */
static void drawn(FPDF_PAGE page, int flags) {
  struct loaded *l = loaded;
  while (l && l->page != page) l = l->next;
  for (struct numbers *n = numbers; l && n && (flags & FPDF_ANNOT); n = n->next)
    for (int k = 0; n->doc == l->doc && l->index >= 0 && l->index < n->count && k < n->annots[l->index].count; k++)
      if (n->annots[l->index].nums[k] < 0) n->annots[l->index].count = -1;
}

/* The document written to memory and walked, in place of what was kept for it; NULL if it can't be. */
static struct numbers *read_numbers(FPDF_DOCUMENT doc) {
  char *b = NULL, ref[24];
  size_t len = 0;
  struct tail x = {0};
  struct numbers *n = NULL;
  forget_numbers(doc);
  EPDF_REAL(FPDF_SaveAsCopy);
  struct out o = {{1, put}, open_memstream(&b, &len)};
  int ok = o.file && real(doc, &o.sink, 0), max = FPDF_GetPageCount(doc);
  if (o.file) fclose(o.file);
  const char *e = b + len, *s = e - 9, *t, *v, *d, *st;
  while (ok && s > b && memcmp(s, "startxref", 9)) s--;
  if (ok && s > b && (x.xref = strtol(s + 9, NULL, 10)) > 0 && (size_t)x.xref + 4 < len && !memcmp(b + x.xref, "xref", 4))
    x.trailer = memmem(b + x.xref, e - (b + x.xref), "trailer", 7);
  if (x.trailer && *(t = ws(x.trailer + 7, e)) == '<' && get(t, e, "Root", &v) && (d = dict_of(b, e, x.xref, x.trailer, v)) &&
      get(d, e, "Pages", &v) && max > 0 && (n = calloc(1, sizeof *n))) {
    *n = (struct numbers){numbers, doc, 0, calloc(max, sizeof *n->pages), calloc(max, sizeof *n->annots)};
    numbers = n;
    if (n->pages && n->annots) pages_of(b, e, &x, v, n->pages, &n->count, max, 0);
    for (int i = 0; i < n->count; i++) {
      snprintf(ref, sizeof ref, "%ld", n->pages[i]);
      if (!(d = dict_of(b, e, x.xref, x.trailer, ref)) || !get(d, e, "Annots", &v)) continue;
      if (*v != '[') v = object_of(b, e, x.xref, x.trailer, v);
      /* An entry is a reference, "n g R", or the dictionary itself. */
      for (const char *p = ws(v + 1, e), *end; v < e && *v == '[' && p < e && *p != ']'; p = ws(end, e)) {
        long *nums = realloc(n->annots[i].nums, (n->annots[i].count + 1) * sizeof *nums);
        if (!nums) break;
        end = value_end(p, e);
        nums[n->annots[i].count++] = end != skip(p, e) ? strtol(p, NULL, 10)
                                     : *p == '<' && !(get(p, e, "Subtype", &st) && !strncmp(st, "/Popup", 6)) ? -1 : 0;
        n->annots[i].nums = nums;
      }
    }
  }
  free(b);
  return n;
}

/* Page index's object number (annot < 0), or that of its annotation annot; 0 when not found. */
static long number_of(FPDF_DOCUMENT doc, int index, int annot) {
  struct numbers *n = numbers;
  while (n && n->doc != doc) n = n->next;
  if (!n || (annot >= 0 && index >= 0 && index < n->count && n->annots[index].count < 0)) n = read_numbers(doc);
  long num = !n || index < 0 || index >= n->count ? 0
             : annot < 0 ? n->pages[index] : annot < n->annots[index].count ? n->annots[index].nums[annot] : 0;
  return num > 0 ? num : 0;
}

FPDF_EXPORT unsigned int EPDFDoc_GetPageObjectNumberByIndex(FPDF_DOCUMENT doc, int index) {
  epdf_lock();
  long num = number_of(doc, index, -1);
  epdf_unlock();
  return num;
}

/* The annotation is found on the loaded page whose /Annots holds it. */
FPDF_EXPORT unsigned int EPDFAnnot_GetObjectNumber(FPDF_ANNOTATION annot) {
  long num = 0;
  int i = -1;
  epdf_lock();
  struct loaded *l = loaded;
  while (l && (l->index < 0 || (i = FPDFPage_GetAnnotIndex(l->page, annot)) < 0)) l = l->next;
  if (l) num = number_of(l->doc, l->index, i);
  epdf_unlock();
  return num;
}

FPDF_DOCUMENT epdf_doc_of(FPDF_PAGE page) {
  struct loaded *l = loaded;
  while (l && l->page != page) l = l->next;
  return l ? l->doc : NULL;
}

/* These PDFium functions are wrapped here rather than by locked.py: they keep `loaded`, and tell
   what they change. */
static FPDF_PAGE keep_loaded(FPDF_PAGE page, FPDF_DOCUMENT doc, int index) {
  struct loaded *l = page ? malloc(sizeof *l) : NULL;
  if (l) *l = (struct loaded){loaded, page, doc, index}, loaded = l;
  return page;
}

FPDF_PAGE FPDF_LoadPage(FPDF_DOCUMENT doc, int index) {
  epdf_lock();
  EPDF_REAL(FPDF_LoadPage);
  FPDF_PAGE page = keep_loaded(real(doc, index), doc, index);
  epdf_unlock();
  return page;
}

FPDF_PAGE FPDFPage_New(FPDF_DOCUMENT doc, int index, double width, double height) {
  epdf_lock();
  EPDF_REAL(FPDFPage_New);
  pages_changed(doc);
  FPDF_PAGE page = real(doc, index, width, height);
  keep_loaded(page, doc, index);
  epdf_unlock();
  return page;
}

void FPDF_ClosePage(FPDF_PAGE page) {
  epdf_lock();
  EPDF_REAL(FPDF_ClosePage);
  for (struct loaded **p = &loaded; *p; p = &(*p)->next)
    if ((*p)->page == page) {
      struct loaded *l = *p;
      *p = l->next;
      free(l);
      break;
    }
  real(page);
  epdf_unlock();
}

FPDF_BOOL FPDFPage_RemoveAnnot(FPDF_PAGE page, int index) {
  epdf_lock();
  EPDF_REAL(FPDFPage_RemoveAnnot);
  epdf_annots_changed(page);
  FPDF_BOOL ok = real(page, index);
  epdf_unlock();
  return ok;
}

int FPDFPage_Flatten(FPDF_PAGE page, int flag) {
  epdf_lock();
  EPDF_REAL(FPDFPage_Flatten);
  epdf_annots_changed(page);
  int r = real(page, flag);
  epdf_unlock();
  return r;
}

void FPDFPage_Delete(FPDF_DOCUMENT doc, int index) {
  epdf_lock();
  EPDF_REAL(FPDFPage_Delete);
  pages_changed(doc);
  real(doc, index);
  epdf_unlock();
}

FPDF_BOOL FPDF_MovePages(FPDF_DOCUMENT doc, const int *indices, unsigned long length, int dest) {
  epdf_lock();
  EPDF_REAL(FPDF_MovePages);
  pages_changed(doc);
  FPDF_BOOL ok = real(doc, indices, length, dest);
  epdf_unlock();
  return ok;
}

FPDF_BOOL FPDF_ImportPagesByIndex(FPDF_DOCUMENT dest, FPDF_DOCUMENT src, const int *indices, unsigned long length, int index) {
  epdf_lock();
  EPDF_REAL(FPDF_ImportPagesByIndex);
  pages_changed(dest);
  FPDF_BOOL ok = real(dest, src, indices, length, index);
  epdf_unlock();
  return ok;
}

void FPDF_RenderPageBitmap(FPDF_BITMAP bitmap, FPDF_PAGE page, int start_x, int start_y, int size_x, int size_y,
                           int rotate, int flags) {
  epdf_lock();
  EPDF_REAL(FPDF_RenderPageBitmap);
  drawn(page, flags);
  real(bitmap, page, start_x, start_y, size_x, size_y, rotate, flags);
  epdf_unlock();
}

int FPDF_RenderPageBitmap_Start(FPDF_BITMAP bitmap, FPDF_PAGE page, int start_x, int start_y, int size_x,
                                int size_y, int rotate, int flags, IFSDK_PAUSE *pause) {
  epdf_lock();
  EPDF_REAL(FPDF_RenderPageBitmap_Start);
  drawn(page, flags);
  int r = real(bitmap, page, start_x, start_y, size_x, size_y, rotate, flags, pause);
  epdf_unlock();
  return r;
}
