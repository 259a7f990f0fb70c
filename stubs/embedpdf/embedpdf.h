/* Stand-in for the "embedpdf" PDFium build (stubs/embedpdf, see the README): what embedpdf.c and
   the generated locking wrappers share. PDFium's public headers, and the one process-wide recursive
   lock under which every call into PDFium runs, since stock PDFium is not thread-safe. */
#include <fpdfview.h>
#include <fpdf_annot.h>
#include <fpdf_attachment.h>
#include <fpdf_catalog.h>
#include <fpdf_dataavail.h>
#include <fpdf_doc.h>
#include <fpdf_edit.h>
#include <fpdf_ext.h>
#include <fpdf_flatten.h>
#include <fpdf_formfill.h>
#include <fpdf_fwlevent.h>
#include <fpdf_javascript.h>
#include <fpdf_ppo.h>
#include <fpdf_progressive.h>
#include <fpdf_save.h>
#include <fpdf_searchex.h>
#include <fpdf_signature.h>
#include <fpdf_structtree.h>
#include <fpdf_sysfontinfo.h>
#include <fpdf_text.h>
#include <fpdf_thumbnail.h>
#include <fpdf_transformpage.h>

void epdf_lock(void);
void epdf_unlock(void);
/* The page's annotations changed: the object numbers that info.c read for them no longer hold. */
void epdf_annots_changed(FPDF_PAGE page);
/* The document of a page loaded or made (info.c keeps them), since the public API gives none; NULL if unknown. */
FPDF_DOCUMENT epdf_doc_of(FPDF_PAGE page);
/* PDFium's own definition of an exported function, not the wrapper of the same name here. */
void *epdf_real(const char *name);

/* Declares `real`, PDFium's own `name`, looked up once; the caller holds the lock. */
#define EPDF_REAL(name) static __typeof__(name) *real; if (!real) real = (__typeof__(name) *)epdf_real(#name)
