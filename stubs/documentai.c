/*
 * Stand-in for the native document-AI engine DocumentAI.dll, built as an ELF shared object under
 * the Windows name so that DllImport("DocumentAI.dll") finds it beside the program. It is not the
 * engine: it serves the same calls with plain image processing, decodes and saves images with
 * Debian's stb, and hands the text work on to Debian's tesseract. It refuses every licence.
 * Return codes are those of ComDocumentAIResult.ErrorCode.
 */
#include <ctype.h>
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <tesseract/capi.h>
#include <stb/stb_image.h>
#include <stb/stb_image_write.h>

enum {
    e_SUCCESS = 0, e_FAIL = -1, e_INVALID_ARG = -2, e_INVALID_HANDLE = -3, e_FILE_NOT_FOUND = -4,
    e_MODEL_INVALID_FORMAT = -21, e_MODEL_FUNCTION_UNSUPPORTED = -22,
    e_IMAGE_DATA_EMPTY = -40, e_IMAGE_W_H_ERROR = -41, e_IMAGE_UNSUPPORTED_FORMAT = -42,
    e_LICENSE_INVALID = -100
};
enum { F_UNKNOWN = 0, F_GRAY, F_BGR, F_BGRA, F_RGB };
enum { T_UNKNOWN = 0, T_STANDARD = 1, T_RIMLESS = 2 };

typedef struct { unsigned char *data; int format, width, height; } SDK_Data_ImageData;
typedef struct { int x, y; } SDK_Data_Point;
typedef struct {
    SDK_Data_Point top_left, top_right, bottom_right, bottom_left;
    SDK_Data_ImageData image;
} SDK_Data_Region;
typedef struct { int points[8]; } SDK_Data_Quad;
typedef struct { char *text; float score; int cls_label; } RecResult;
typedef struct { float left, top, right, bottom; } DetBox;
typedef struct { const char *label; DetBox box; float score; } DetResult;
typedef struct { int left, top, right, bottom; } TableBox;
typedef struct { int xmin, ymin, xmax, ymax; } TableLine;
typedef struct { char *text; TableBox bbox; float conf; } TableCellText;
typedef struct {
    int row1, col1, row2, col2;
    TableBox bbox;
    char *text;
    int text_count;
    TableCellText *texts;
} TableCell;
typedef struct {
    TableBox bound;
    int row_count, col_count;
    float angle;
    const char *table_type;
    int num;
    char *html, *json;
    int *h_row, *w_col;
    int num_hline;
    TableLine *h_line;
    int num_vline;
    TableLine *v_line;
    int num_cell;
    TableCell *cell;
    float confidence;
} TableResult;

/* ---- handles: every live handle is registered, so a stale or foreign pointer is refused ---- */
enum { K_OCR = 1, K_LAYOUT, K_SEAL, K_MAGIC, K_DEWARP, K_TABLE };
typedef struct Handle {
    int kind;
    TessBaseAPI *api;        /* own tesseract, or NULL */
    char *rec_text;          /* text of the last single-line recognition */
    struct Handle *ocr;      /* table: the OCR handle whose tesseract reads the cells */
    struct Handle *layout;   /* table: the layout handle it was built from */
    int detection, recognition;
} Handle;

static Handle **live_handles;
static int live_count, live_cap;

static int is_live(const void *h, int kind)
{
    for (int i = 0; h && i < live_count; i++)
        if (live_handles[i] == h) return kind == 0 || live_handles[i]->kind == kind;
    return 0;
}

static Handle *new_handle(int kind)
{
    if (live_count == live_cap) {
        live_cap = live_cap ? live_cap * 2 : 16;
        live_handles = realloc(live_handles, sizeof(Handle *) * live_cap);
    }
    Handle *h = calloc(1, sizeof(Handle));
    h->kind = kind;
    live_handles[live_count++] = h;
    return h;
}

static void free_handle(Handle *h)
{
    for (int i = 0; i < live_count; i++)
        if (live_handles[i] == h) live_handles[i] = live_handles[--live_count];
    if (h->api) TessBaseAPIDelete(h->api);
    free(h->rec_text);
    free(h);
}

/* ---- licence, version, model ---- */
int sdk_add_license(const char *license) { (void)license; return e_LICENSE_INVALID; }

int sdk_add_license_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return e_FILE_NOT_FOUND;
    fclose(f);
    return e_LICENSE_INVALID;
}

int sdk_version(char *version) { strcpy(version, "1.0.0"); return e_SUCCESS; }

int sdk_release(void) { return e_SUCCESS; }

static char *read_text(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *s = malloc(n + 1);
    s[fread(s, 1, n, f)] = 0;
    fclose(f);
    return s;
}

/* The line "functions:" of the model's text names what it serves; 0 when the function is named,
 * or for no function, when the line is there. The text is cut up on the way. */
static int model_serves(char *text, const char *function)
{
    int rc = e_MODEL_INVALID_FORMAT;
    for (char *line = strtok(text, "\r\n"); line; line = strtok(NULL, "\r\n")) {
        if (strncmp(line, "functions:", 10) != 0) continue;
        rc = e_MODEL_FUNCTION_UNSUPPORTED;
        for (char *w = strtok(line + 10, " \t,"); w; w = strtok(NULL, " \t,"))
            if (function && strcmp(w, function) == 0) rc = e_SUCCESS;
        if (!function) rc = e_SUCCESS;
        break;
    }
    return rc;
}

static int check_model(const char *path, const char *function)
{
    char *text = read_text(path);
    if (!text) return e_FILE_NOT_FOUND;
    int rc = model_serves(text, function);
    free(text);
    return rc;
}

int sdk_model_info(const char *path, char *info)
{
    char *text = read_text(path);
    if (!text) return e_FILE_NOT_FOUND;
    snprintf(info, 4096, "%s", text);
    int rc = model_serves(text, NULL);
    if (rc != e_SUCCESS) info[0] = 0;
    free(text);
    return rc;
}

/* ---- images ---- */
static int pixel_size(int format) { return format == F_GRAY ? 1 : format == F_BGRA ? 4 : 3; }

static int valid_image(const SDK_Data_ImageData *img)
{
    if (!img || !img->data) return e_IMAGE_DATA_EMPTY;
    if (img->width <= 0 || img->height <= 0) return e_IMAGE_W_H_ERROR;
    if (img->format < F_GRAY || img->format > F_RGB) return e_IMAGE_UNSUPPORTED_FORMAT;
    return e_SUCCESS;
}

/* The check that starts every infer call: a live handle of the kind, and an image. */
static int check_call(const void *h, int kind, const SDK_Data_ImageData *img)
{
    return is_live(h, kind) ? valid_image(img) : e_INVALID_HANDLE;
}

static int from_stb(unsigned char *rgb, int w, int h, SDK_Data_ImageData *image)
{
    if (!rgb) return e_IMAGE_UNSUPPORTED_FORMAT;
    for (long i = 0; i < (long)w * h; i++) {
        unsigned char t = rgb[i * 3];
        rgb[i * 3] = rgb[i * 3 + 2];
        rgb[i * 3 + 2] = t;
    }
    image->data = rgb;
    image->format = F_BGR;
    image->width = w;
    image->height = h;
    return e_SUCCESS;
}

int sdk_data_load_file(const char *path, SDK_Data_ImageData *image)
{
    memset(image, 0, sizeof *image);
    FILE *f = fopen(path, "rb");
    if (!f) return e_FILE_NOT_FOUND;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fclose(f);
    if (n <= 0) return e_IMAGE_DATA_EMPTY;
    int w = 0, h = 0, c;
    unsigned char *rgb = stbi_load(path, &w, &h, &c, 3);
    return from_stb(rgb, w, h, image);
}

int sdk_data_load_memory(const unsigned char *data, int length, SDK_Data_ImageData *image)
{
    memset(image, 0, sizeof *image);
    if (!data || length <= 0) return e_IMAGE_DATA_EMPTY;
    int w = 0, h = 0, c;
    unsigned char *rgb = stbi_load_from_memory(data, length, &w, &h, &c, 3);
    return from_stb(rgb, w, h, image);
}

int sdk_data_release(SDK_Data_ImageData *image)
{
    if (!image) return e_INVALID_ARG;
    free(image->data);
    memset(image, 0, sizeof *image);
    return e_SUCCESS;
}

/* Reads pixel i of any format as B, G, R. */
static void bgr_at(const SDK_Data_ImageData *img, long i, int *b, int *g, int *r)
{
    const unsigned char *p = img->data + i * pixel_size(img->format);
    if (img->format == F_GRAY) *b = *g = *r = p[0];
    else if (img->format == F_RGB) { *r = p[0]; *g = p[1]; *b = p[2]; }
    else { *b = p[0]; *g = p[1]; *r = p[2]; }
}

static unsigned char *to_gray(const SDK_Data_ImageData *img)
{
    long n = (long)img->width * img->height;
    unsigned char *g = malloc(n);
    for (long i = 0; i < n; i++) {
        int b, gr, r;
        bgr_at(img, i, &b, &gr, &r);
        g[i] = (unsigned char)((299 * r + 587 * gr + 114 * b + 500) / 1000);
    }
    return g;
}

int sdk_data_save(const SDK_Data_ImageData *image, const char *path)
{
    int rc = valid_image(image);
    if (rc != e_SUCCESS) return rc;
    const char *ext = strrchr(path, '.');
    if (!ext) return e_INVALID_ARG;
    int w = image->width, h = image->height, c = pixel_size(image->format);
    unsigned char *out = malloc((size_t)w * h * c);
    memcpy(out, image->data, (size_t)w * h * c);
    if (image->format == F_BGR || image->format == F_BGRA)
        for (long i = 0; i < (long)w * h; i++) {
            unsigned char t = out[i * c];
            out[i * c] = out[i * c + 2];
            out[i * c + 2] = t;
        }
    int ok;
    if (strcasecmp(ext, ".png") == 0) ok = stbi_write_png(path, w, h, c, out, w * c);
    else if (strcasecmp(ext, ".jpg") == 0 || strcasecmp(ext, ".jpeg") == 0) ok = stbi_write_jpg(path, w, h, c, out, 95);
    else if (strcasecmp(ext, ".bmp") == 0) ok = stbi_write_bmp(path, w, h, c, out);
    else ok = -1;
    free(out);
    return ok > 0 ? e_SUCCESS : ok < 0 ? e_INVALID_ARG : e_FAIL;
}

int sdk_image_gray_scale(const SDK_Data_ImageData *image, SDK_Data_ImageData *result)
{
    memset(result, 0, sizeof *result);
    int rc = valid_image(image);
    if (rc != e_SUCCESS) return rc;
    result->data = to_gray(image);
    result->format = F_GRAY;
    result->width = image->width;
    result->height = image->height;
    return e_SUCCESS;
}

int sdk_object_release(void **handle)
{
    if (!handle || !is_live(*handle, 0)) return e_INVALID_HANDLE;
    free_handle(*handle);
    *handle = NULL;
    return e_SUCCESS;
}

/* ---- OCR through tesseract ---- */
static const char *tess_language(int language)
{
    static const char *names[] = { "eng", "chi_sim", "chi_tra", "eng", "kor", "jpn", "eng", "hin", "eng" };
    return language >= 0 && language <= 8 ? names[language] : NULL;
}

static TessBaseAPI *open_tesseract(int language)
{
    const char *lang = tess_language(language);
    if (!lang) return NULL;
    TessBaseAPI *api = TessBaseAPICreate();
    if (TessBaseAPIInit3(api, NULL, lang) != 0) {
        TessBaseAPIDelete(api);
        return NULL;
    }
    TessBaseAPISetVariable(api, "debug_file", "/dev/null");
    return api;
}

/* Hands the image to tesseract as one luminance byte a pixel; the caller frees the return. */
static unsigned char *set_image(TessBaseAPI *api, const SDK_Data_ImageData *img)
{
    unsigned char *g = to_gray(img);
    TessBaseAPISetImage(api, g, img->width, img->height, 1, img->width);
    TessBaseAPISetSourceResolution(api, 300);
    return g;
}

/* Recognises the whole page; *g holds the luminance image until page_done. */
static int recognize_page(TessBaseAPI *api, const SDK_Data_ImageData *img, unsigned char **g, TessResultIterator **ri)
{
    *ri = NULL;
    *g = set_image(api, img);
    TessBaseAPISetPageSegMode(api, PSM_AUTO);
    if (TessBaseAPIRecognize(api, NULL) != 0) {
        free(*g);
        return e_FAIL;
    }
    *ri = TessBaseAPIGetIterator(api);
    return e_SUCCESS;
}

static void page_done(TessBaseAPI *api, TessResultIterator *ri, unsigned char *g)
{
    TessResultIteratorDelete(ri);
    TessBaseAPIClear(api);
    free(g);
}

/* Copies s without its trailing white space. */
static char *trimmed(const char *s)
{
    size_t n = s ? strlen(s) : 0;
    while (n > 0 && isspace((unsigned char)s[n - 1])) n--;
    char *t = malloc(n + 1);
    if (n) memcpy(t, s, n);
    t[n] = 0;
    return t;
}

static int upside_down(const TessPageIterator *it)
{
    TessOrientation o;
    TessWritingDirection wd;
    TessTextlineOrder order;
    float deskew;
    TessPageIteratorOrientation((TessPageIterator *)it, &o, &wd, &order, &deskew);
    return o == ORIENTATION_PAGE_DOWN;
}

/* A handle of the kind where the model names the function, with its own tesseract if asked. */
static int create_handle(const char *model, const char *function, int kind, int tesseract, int language, void **handle)
{
    *handle = NULL;
    int rc = check_model(model, function);
    if (rc != e_SUCCESS) return rc;
    TessBaseAPI *api = NULL;
    if (tesseract && !(api = open_tesseract(language))) return e_MODEL_FUNCTION_UNSUPPORTED;
    Handle *h = new_handle(kind);
    h->api = api;
    *handle = h;
    return e_SUCCESS;
}

int sdk_ocr_ocr_create(const char *model, void **handle, int language)
{
    return create_handle(model, "ocr", K_OCR, 1, language, handle);
}

int sdk_ocr_rec_release_result(RecResult *results)
{
    for (RecResult *r = results; r && r->text; r++) free(r->text);
    free(results);
    return e_SUCCESS;
}

/* Tesseract's text lines: a box each and, where recs is given, the text, score and cls label. */
static int ocr_lines(Handle *h, const SDK_Data_ImageData *img, SDK_Data_Quad **quads, RecResult **recs, int *num)
{
    *quads = NULL;
    if (recs) *recs = NULL;
    *num = 0;
    int rc = check_call(h, K_OCR, img);
    if (rc != e_SUCCESS) return rc;
    unsigned char *g;
    TessResultIterator *ri;
    if ((rc = recognize_page(h->api, img, &g, &ri)) != e_SUCCESS) return rc;
    int n = 0, cap = 0;
    SDK_Data_Quad *q = NULL;
    RecResult *r = NULL;
    if (ri) do {
        char *raw = TessResultIteratorGetUTF8Text(ri, RIL_TEXTLINE);
        char *text = trimmed(raw);
        TessDeleteText(raw);
        const TessPageIterator *pi = TessResultIteratorGetPageIteratorConst(ri);
        int l, t, rr, b;
        if (!text[0] || !TessPageIteratorBoundingBox(pi, RIL_TEXTLINE, &l, &t, &rr, &b)) {
            free(text);
            continue;
        }
        if (n + 1 >= cap) {
            cap = cap ? cap * 2 : 8;
            q = realloc(q, sizeof *q * cap);
            r = realloc(r, sizeof *r * cap);
        }
        int pts[8] = { l, t, rr, t, rr, b, l, b };
        memcpy(q[n].points, pts, sizeof pts);
        r[n].text = text;
        r[n].score = TessResultIteratorConfidence(ri, RIL_TEXTLINE) / 100.0f;
        r[n].cls_label = upside_down(pi);
        n++;
    } while (TessResultIteratorNext(ri, RIL_TEXTLINE));
    page_done(h->api, ri, g);
    if (n > 0) r[n].text = NULL; /* ends the array for sdk_ocr_rec_release_result */
    *quads = q;
    *num = n;
    if (recs) *recs = r;
    else sdk_ocr_rec_release_result(r);
    return e_SUCCESS;
}

int sdk_ocr_ocr_infer(void **handle, const SDK_Data_ImageData *img, SDK_Data_Quad **det, RecResult **rec, int *num)
{
    return ocr_lines(*handle, img, det, rec, num);
}

int sdk_ocr_det_infer(void **handle, const SDK_Data_ImageData *img, SDK_Data_Quad **det, int *num)
{
    return ocr_lines(*handle, img, det, NULL, num);
}

/* The whole image read as one line; the text stays with the handle until its next call. */
int sdk_ocr_rec_infer(void **handle, const SDK_Data_ImageData *img, RecResult *result)
{
    memset(result, 0, sizeof *result);
    Handle *h = *handle;
    int rc = check_call(h, K_OCR, img);
    if (rc != e_SUCCESS) return rc;
    unsigned char *g = set_image(h->api, img);
    TessBaseAPISetPageSegMode(h->api, PSM_SINGLE_LINE);
    char *raw = TessBaseAPIGetUTF8Text(h->api);
    free(h->rec_text);
    h->rec_text = trimmed(raw);
    TessDeleteText(raw);
    result->text = h->rec_text;
    result->score = TessBaseAPIMeanTextConf(h->api) / 100.0f;
    TessResultIterator *ri = TessBaseAPIGetIterator(h->api);
    if (ri) {
        result->cls_label = upside_down(TessResultIteratorGetPageIteratorConst(ri));
        TessResultIteratorDelete(ri);
    }
    TessBaseAPIClear(h->api);
    free(g);
    return e_SUCCESS;
}

int sdk_ocr_det_release_result(SDK_Data_Quad *results) { free(results); return e_SUCCESS; }


/* ---- layout analysis and stamps ---- */
int sdk_detection_layout_analysis_create(const char *model, void **handle)
{
    return create_handle(model, "layout_analysis", K_LAYOUT, 1, 3, handle);
}

static const char *block_label(int type)
{
    switch (type) {
    case PT_FLOWING_TEXT: case PT_PULLOUT_TEXT: case PT_VERTICAL_TEXT: return "text";
    case PT_HEADING_TEXT: return "title";
    case PT_CAPTION_TEXT: return "caption";
    case PT_EQUATION: case PT_INLINE_EQUATION: return "equation";
    case PT_TABLE: return "table";
    case PT_FLOWING_IMAGE: case PT_HEADING_IMAGE: case PT_PULLOUT_IMAGE: return "figure";
    case PT_HORZ_LINE: case PT_VERT_LINE: return "line";
    case PT_NOISE: return "noise";
    default: return "unknown";
    }
}

static void add_detection(DetResult **res, int *n, const char *label, int l, int t, int r, int b, float score)
{
    *res = realloc(*res, sizeof **res * (*n + 1));
    DetResult *d = &(*res)[(*n)++];
    d->label = label;
    d->box.left = l;
    d->box.top = t;
    d->box.right = r;
    d->box.bottom = b;
    d->score = score;
}

/* Tesseract's page-layout blocks, each labelled by its block type. */
int sdk_detection_layout_analysis_infer(void **handle, const SDK_Data_ImageData *img, DetResult **results, int *num)
{
    *results = NULL;
    *num = 0;
    Handle *h = *handle;
    int rc = check_call(h, K_LAYOUT, img);
    if (rc != e_SUCCESS) return rc;
    unsigned char *g;
    TessResultIterator *ri;
    if ((rc = recognize_page(h->api, img, &g, &ri)) != e_SUCCESS) return rc;
    if (ri) do {
        const TessPageIterator *pi = TessResultIteratorGetPageIteratorConst(ri);
        int l, t, r, b;
        if (TessPageIteratorBoundingBox(pi, RIL_BLOCK, &l, &t, &r, &b))
            add_detection(results, num, block_label(TessPageIteratorBlockType(pi)), l, t, r, b,
                          TessResultIteratorConfidence(ri, RIL_BLOCK) / 100.0f);
    } while (TessResultIteratorNext(ri, RIL_BLOCK));
    page_done(h->api, ri, g);
    return e_SUCCESS;
}

int sdk_detection_seal_create(const char *model, void **handle)
{
    return create_handle(model, "seal", K_SEAL, 0, 0, handle);
}

typedef struct { int l, t, r, b; long count; } Component;

/* 8-connected regions of the mask; returns how many, their boxes and pixel counts in *out. */
static int components(const unsigned char *mask, int w, int h, Component **out)
{
    long n = (long)w * h;
    unsigned char *seen = calloc(n, 1);
    long *stack = malloc(sizeof(long) * n);
    int count = 0;
    *out = NULL;
    for (long s = 0; s < n; s++) {
        if (!mask[s] || seen[s]) continue;
        Component c = { w, h, -1, -1, 0 };
        long top = 0;
        stack[top++] = s;
        seen[s] = 1;
        while (top > 0) {
            long p = stack[--top];
            int x = p % w, y = p / w;
            c.count++;
            if (x < c.l) c.l = x;
            if (x > c.r) c.r = x;
            if (y < c.t) c.t = y;
            if (y > c.b) c.b = y;
            for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++) {
                    int nx = x + dx, ny = y + dy;
                    if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                    long q = (long)ny * w + nx;
                    if (mask[q] && !seen[q]) {
                        seen[q] = 1;
                        stack[top++] = q;
                    }
                }
        }
        *out = realloc(*out, sizeof(Component) * (count + 1));
        (*out)[count++] = c;
    }
    free(seen);
    free(stack);
    return count;
}

/* Connected regions of red ink large enough to be a stamp, each scored by its share of red. */
int sdk_detection_seal_infer(void **handle, const SDK_Data_ImageData *img, DetResult **results, int *num)
{
    *results = NULL;
    *num = 0;
    int rc = check_call(*handle, K_SEAL, img);
    if (rc != e_SUCCESS) return rc;
    int w = img->width, h = img->height;
    unsigned char *red = malloc((size_t)w * h);
    for (long i = 0; i < (long)w * h; i++) {
        int b, g, r;
        bgr_at(img, i, &b, &g, &r);
        red[i] = r >= 100 && r - g >= 60 && r - b >= 60;
    }
    Component *c;
    int n = components(red, w, h, &c);
    int min_side = (w < h ? w : h) / 40 > 12 ? (w < h ? w : h) / 40 : 12;
    for (int i = 0; i < n; i++) {
        int bw = c[i].r - c[i].l + 1, bh = c[i].b - c[i].t + 1;
        c[i].count = (bw >= min_side && bh >= min_side && c[i].count >= 50) ? c[i].count : 0;
    }
    for (int i = 0; i < n; i++) {
        if (!c[i].count) continue;
        int inside = 0;
        for (int j = 0; j < n && !inside; j++)
            inside = j != i && c[j].count && c[j].l <= c[i].l && c[j].t <= c[i].t && c[j].r >= c[i].r &&
                     c[j].b >= c[i].b && (long)(c[j].r - c[j].l) * (c[j].b - c[j].t) > (long)(c[i].r - c[i].l) * (c[i].b - c[i].t);
        if (inside) continue;
        long reds = 0;
        for (int y = c[i].t; y <= c[i].b; y++)
            for (int x = c[i].l; x <= c[i].r; x++) reds += red[(long)y * w + x];
        float area = (float)(c[i].r - c[i].l + 1) * (c[i].b - c[i].t + 1);
        add_detection(results, num, "seal", c[i].l, c[i].t, c[i].r, c[i].b, reds / area);
    }
    free(c);
    free(red);
    return e_SUCCESS;
}

int sdk_detection_release_result(DetResult *results) { free(results); return e_SUCCESS; }

/* ---- magic colour, dewarp ---- */
int sdk_image_magic_color_create(const char *model, void **handle)
{
    return create_handle(model, "magic_color", K_MAGIC, 0, 0, handle);
}

/* The paper is the mean colour of the brighter half of the pixels; each channel is scaled so
 * that it turns white, which leaves dark ink dark and keeps its hue. */
int sdk_image_magic_color_infer(void **handle, const SDK_Data_ImageData *img, SDK_Data_ImageData *result)
{
    memset(result, 0, sizeof *result);
    int rc = check_call(*handle, K_MAGIC, img);
    if (rc != e_SUCCESS) return rc;
    long n = (long)img->width * img->height, hist[256] = { 0 };
    unsigned char *g = to_gray(img);
    for (long i = 0; i < n; i++) hist[g[i]]++;
    int median = 0;
    for (long seen = 0; median < 255 && (seen += hist[median]) < n / 2; median++);
    double sum[3] = { 0, 0, 0 };
    long count = 0;
    for (long i = 0; i < n; i++) {
        if (g[i] < median) continue;
        int b, gr, r;
        bgr_at(img, i, &b, &gr, &r);
        sum[0] += b;
        sum[1] += gr;
        sum[2] += r;
        count++;
    }
    double scale[3];
    for (int k = 0; k < 3; k++) scale[k] = 255.0 / (sum[k] / count < 1 ? 1 : sum[k] / count);
    unsigned char *out = malloc(n * 3);
    for (long i = 0; i < n; i++) {
        int v[3];
        bgr_at(img, i, &v[0], &v[1], &v[2]);
        for (int k = 0; k < 3; k++) {
            double s = v[k] * scale[k];
            out[i * 3 + k] = (unsigned char)(s > 255 ? 255 : s + 0.5);
        }
    }
    free(g);
    result->data = out;
    result->format = F_BGR;
    result->width = img->width;
    result->height = img->height;
    return e_SUCCESS;
}

int sdk_image_dewarp_create(const char *model, void **handle)
{
    return create_handle(model, "dewarp", K_DEWARP, 0, 0, handle);
}

/* Otsu's threshold of a luminance image. */
static int otsu(const unsigned char *g, long n)
{
    long hist[256] = { 0 };
    for (long i = 0; i < n; i++) hist[g[i]]++;
    double total = 0, sum_b = 0, best = -1;
    for (int i = 0; i < 256; i++) total += (double)i * hist[i];
    long w_b = 0;
    int t = 128;
    for (int i = 0; i < 256; i++) {
        w_b += hist[i];
        if (w_b == 0 || w_b == n) continue;
        sum_b += (double)i * hist[i];
        double m_b = sum_b / w_b, m_f = (total - sum_b) / (n - w_b);
        double between = (double)w_b * (n - w_b) * (m_b - m_f) * (m_b - m_f);
        if (between > best) { best = between; t = i; }
    }
    return t;
}

static int distance(SDK_Data_Point a, SDK_Data_Point b)
{
    double dx = a.x - b.x, dy = a.y - b.y;
    int d = (int)(sqrt(dx * dx + dy * dy) + 0.5);
    return d > 0 ? d : 1;
}

/* The page is the largest bright region; its four extreme corners are mapped onto a rectangle. */
int sdk_image_dewarp_infer(void **handle, const SDK_Data_ImageData *img, SDK_Data_Region *result)
{
    memset(result, 0, sizeof *result);
    int rc = check_call(*handle, K_DEWARP, img);
    if (rc != e_SUCCESS) return rc;
    int w = img->width, h = img->height;
    long n = (long)w * h;
    unsigned char *g = to_gray(img);
    int t = otsu(g, n);
    for (long i = 0; i < n; i++) g[i] = g[i] > t;
    Component *c;
    int count = components(g, w, h, &c), best = -1;
    for (int i = 0; i < count; i++)
        if (best < 0 || c[i].count > c[best].count) best = i;
    if (best < 0) {
        free(g);
        return e_FAIL;
    }
    /* the component is found again by its box: the extreme points of bright pixels there */
    SDK_Data_Point tl = { w, h }, tr = { 0, h }, br = { 0, 0 }, bl = { w, 0 };
    long s_tl = 1L << 40, s_br = -1, d_tr = -(1L << 40), d_bl = 1L << 40;
    for (int y = c[best].t; y <= c[best].b; y++)
        for (int x = c[best].l; x <= c[best].r; x++) {
            if (!g[(long)y * w + x]) continue;
            SDK_Data_Point p = { x, y };
            if (x + y < s_tl) { s_tl = x + y; tl = p; }
            if (x + y > s_br) { s_br = x + y; br = p; }
            if (x - y > d_tr) { d_tr = x - y; tr = p; }
            if (x - y < d_bl) { d_bl = x - y; bl = p; }
        }
    free(c);
    free(g);
    int ow = distance(tl, tr) > distance(bl, br) ? distance(tl, tr) : distance(bl, br);
    int oh = distance(tl, bl) > distance(tr, br) ? distance(tl, bl) : distance(tr, br);
    unsigned char *out = malloc((size_t)ow * oh * 3);
    for (int y = 0; y < oh; y++)
        for (int x = 0; x < ow; x++) {
            double u = ow > 1 ? (double)x / (ow - 1) : 0, v = oh > 1 ? (double)y / (oh - 1) : 0;
            double sx = (1 - v) * ((1 - u) * tl.x + u * tr.x) + v * ((1 - u) * bl.x + u * br.x);
            double sy = (1 - v) * ((1 - u) * tl.y + u * tr.y) + v * ((1 - u) * bl.y + u * br.y);
            int px = (int)(sx + 0.5), py = (int)(sy + 0.5);
            px = px < 0 ? 0 : px >= w ? w - 1 : px;
            py = py < 0 ? 0 : py >= h ? h - 1 : py;
            int b, gr, r;
            bgr_at(img, (long)py * w + px, &b, &gr, &r);
            unsigned char *o = out + ((long)y * ow + x) * 3;
            o[0] = b;
            o[1] = gr;
            o[2] = r;
        }
    result->top_left = tl;
    result->top_right = tr;
    result->bottom_right = br;
    result->bottom_left = bl;
    result->image.data = out;
    result->image.format = F_BGR;
    result->image.width = ow;
    result->image.height = oh;
    return e_SUCCESS;
}

/* ---- table recognition ---- */
int sdk_table_rec_create(const char *model, void **handle, int enable_table_detection, int enable_ocr_rec, int language)
{
    int rc = create_handle(model, "table_rec", K_TABLE, enable_ocr_rec, language, handle);
    if (rc != e_SUCCESS) return rc;
    Handle *h = *handle;
    h->detection = enable_table_detection != 0;
    h->recognition = enable_ocr_rec != 0;
    return e_SUCCESS;
}

/* A table built on a live layout handle and a live OCR handle, which it borrows. */
int sdk_table_rec_create_by_handle(void **table, void **layout, void **ocr)
{
    *table = NULL;
    if (!layout || !ocr || !is_live(*layout, K_LAYOUT) || !is_live(*ocr, K_OCR)) return e_INVALID_HANDLE;
    Handle *h = new_handle(K_TABLE);
    h->layout = *layout;
    h->ocr = *ocr;
    h->detection = h->recognition = 1;
    *table = h;
    return e_SUCCESS;
}

/* A grid: the y of its horizontal and the x of its vertical lines, each line as [from, to]. */
typedef struct {
    TableBox bound;
    int nh, nv;
    int hy[256][2], vx[256][2];
    float confidence;
    const char *type;
} Grid;

/* Runs of rows (or columns) whose ink count within the bound reaches min, as [from, to]. */
static int line_runs(const unsigned char *ink, int w, TableBox b, int vertical, long min, int runs[][2], double *fill)
{
    int n = 0, from = vertical ? b.left : b.top, to = vertical ? b.right : b.bottom;
    double total = 0;
    for (int i = from; i <= to; i++) {
        long count = 0;
        int a0 = vertical ? b.top : b.left, a1 = vertical ? b.bottom : b.right;
        for (int a = a0; a <= a1; a++) count += vertical ? ink[(long)a * w + i] : ink[(long)i * w + a];
        if (count < min) continue;
        total += (double)count / (a1 - a0 + 1);
        if (n > 0 && runs[n - 1][1] == i - 1) runs[n - 1][1] = i;
        else if (n < 256) { runs[n][0] = runs[n][1] = i; n++; }
    }
    if (fill) *fill += total;
    return n;
}

/* Ruling lines: rows and columns of the bound that are mostly dark ink. */
static int standard_grid(const unsigned char *ink, int w, TableBox b, Grid *grid)
{
    double fill = 0;
    grid->bound = b;
    grid->nh = line_runs(ink, w, b, 0, (b.right - b.left + 1) / 2 + 1, grid->hy, &fill);
    grid->nv = line_runs(ink, w, b, 1, (b.bottom - b.top + 1) / 2 + 1, grid->vx, &fill);
    int rows = 0;
    for (int i = 0; i < grid->nh; i++) rows += grid->hy[i][1] - grid->hy[i][0] + 1;
    for (int i = 0; i < grid->nv; i++) rows += grid->vx[i][1] - grid->vx[i][0] + 1;
    grid->confidence = rows ? (float)(fill / rows) : 0;
    grid->type = "STANDARD";
    return grid->nh >= 2 && grid->nv >= 2;
}

/* Bands of rows that hold ink within [x0, x1] and [y0, y1]. */
static int bands(const unsigned char *ink, int w, int x0, int x1, int y0, int y1, int out[][2])
{
    TableBox b = { x0, y0, x1, y1 };
    return line_runs(ink, w, b, 0, 1, out, NULL);
}

/* Borderless: rows are the bands of text, columns the white gaps wider than gap through them all. */
static int rimless_grid(const unsigned char *ink, int w, TableBox b, int gap, Grid *grid)
{
    int rows[256][2], cols[256][2];
    int nr = bands(ink, w, b.left, b.right, b.top, b.bottom, rows);
    int nc = line_runs(ink, w, b, 1, 1, cols, NULL);
    if (nr < 1 || nc < 1) return 0;
    int merged = 0;
    for (int i = 0; i < nc; i++) {
        if (merged > 0 && cols[i][0] - cols[merged - 1][1] - 1 < gap) cols[merged - 1][1] = cols[i][1];
        else { cols[merged][0] = cols[i][0]; cols[merged][1] = cols[i][1]; merged++; }
    }
    nc = merged;
    grid->bound = b;
    grid->nh = grid->nv = 0;
    grid->hy[grid->nh][0] = grid->hy[grid->nh][1] = b.top, grid->nh++;
    for (int i = 1; i < nr && grid->nh < 255; i++, grid->nh++)
        grid->hy[grid->nh][0] = grid->hy[grid->nh][1] = (rows[i - 1][1] + rows[i][0]) / 2;
    grid->hy[grid->nh][0] = grid->hy[grid->nh][1] = b.bottom, grid->nh++;
    grid->vx[grid->nv][0] = grid->vx[grid->nv][1] = b.left, grid->nv++;
    for (int i = 1; i < nc && grid->nv < 255; i++, grid->nv++)
        grid->vx[grid->nv][0] = grid->vx[grid->nv][1] = (cols[i - 1][1] + cols[i][0]) / 2;
    grid->vx[grid->nv][0] = grid->vx[grid->nv][1] = b.right, grid->nv++;
    /* how clean the gaps are: the share of white in the gap columns between the text */
    long white = 0, all = 0;
    for (int i = 1; i < nc; i++)
        for (int x = cols[i - 1][1] + 1; x < cols[i][0]; x++)
            for (int y = b.top; y <= b.bottom; y++, all++) white += !ink[(long)y * w + x];
    grid->confidence = all ? (float)white / all : 1.0f;
    grid->type = "RIMLESS";
    return 1;
}

/* Finds the tables of the page, or takes the whole image as one, of the type asked for. */
static int find_grids(const unsigned char *ink, int w, int h, int detection, int type, Grid **out)
{
    int n = 0;
    *out = NULL;
    TableBox whole = { 0, 0, w - 1, h - 1 };
    Grid grid;
    if (!detection) {
        if (type != T_RIMLESS && standard_grid(ink, w, whole, &grid)) n = 1;
        else if (type != T_STANDARD) {
            int r[256][2], nr = bands(ink, w, 0, w - 1, 0, h - 1, r), tallest = 1;
            for (int i = 0; i < nr; i++) tallest = r[i][1] - r[i][0] + 1 > tallest ? r[i][1] - r[i][0] + 1 : tallest;
            n = rimless_grid(ink, w, whole, tallest * 3 / 2, &grid);
        }
        if (n) *out = malloc(sizeof grid), **out = grid;
        return n;
    }
    if (type != T_RIMLESS) {
        /* ruling lines: long horizontal and vertical runs of ink, joined into regions */
        int min = (w < h ? w : h) / 10 > 20 ? (w < h ? w : h) / 10 : 20;
        unsigned char *lines = calloc((size_t)w * h, 1);
        for (int y = 0; y < h; y++)
            for (int x = 0, run = 0; x <= w; x++) {
                if (x < w && ink[(long)y * w + x]) { run++; continue; }
                if (run >= min) memset(lines + (long)y * w + x - run, 1, run);
                run = 0;
            }
        for (int x = 0; x < w; x++)
            for (int y = 0, run = 0; y <= h; y++) {
                if (y < h && ink[(long)y * w + x]) { run++; continue; }
                if (run >= min) for (int k = y - run; k < y; k++) lines[(long)k * w + x] = 1;
                run = 0;
            }
        Component *c;
        int count = components(lines, w, h, &c);
        for (int i = 0; i < count; i++) {
            TableBox b = { c[i].l, c[i].t, c[i].r, c[i].b };
            if (b.right - b.left + 1 < min || b.bottom - b.top + 1 < min) continue;
            if (!standard_grid(lines, w, b, &grid)) continue;
            *out = realloc(*out, sizeof grid * (n + 1));
            (*out)[n++] = grid;
        }
        free(c);
        free(lines);
        if (n > 0 || type == T_STANDARD) return n;
    }
    /* borderless: runs of text bands that each split into two or more columns */
    int r[256][2], nr = bands(ink, w, 0, w - 1, 0, h - 1, r), start = -1, gap = 0;
    for (int i = 0; i <= nr; i++) {
        int split = 0;
        if (i < nr) {
            int bh = r[i][1] - r[i][0] + 1, c[256][2];
            TableBox band = { 0, r[i][0], w - 1, r[i][1] };
            int nc = line_runs(ink, w, band, 1, 1, c, NULL);
            for (int k = 1; k < nc; k++) split |= c[k][0] - c[k - 1][1] - 1 >= bh * 3 / 2;
            if (split && bh * 3 / 2 > gap) gap = bh * 3 / 2;
        }
        if (split && start < 0) start = i;
        if (split || start < 0) continue;
        if (i - start >= 2) {
            TableBox b = { w, r[start][0], 0, r[i - 1][1] };
            for (int y = b.top; y <= b.bottom; y++)
                for (int x = 0; x < w; x++)
                    if (ink[(long)y * w + x]) { b.left = x < b.left ? x : b.left; b.right = x > b.right ? x : b.right; }
            /* a margin of white around the text, short of the bands before and after */
            int pad = gap / 3, above = start > 0 ? r[start - 1][1] + 1 : 0, below = i < nr ? r[i][0] - 1 : h - 1;
            b.left = b.left - pad > 0 ? b.left - pad : 0;
            b.right = b.right + pad < w - 1 ? b.right + pad : w - 1;
            b.top = b.top - pad > above ? b.top - pad : above;
            b.bottom = b.bottom + pad < below ? b.bottom + pad : below;
            if (rimless_grid(ink, w, b, gap, &grid) && grid.nv >= 3) {
                *out = realloc(*out, sizeof grid * (n + 1));
                (*out)[n++] = grid;
            }
        }
        start = -1;
        gap = 0;
    }
    return n;
}

static void append(char **s, size_t *len, const char *t)
{
    size_t n = strlen(t);
    *s = realloc(*s, *len + n + 1);
    memcpy(*s + *len, t, n + 1);
    *len += n;
}

/* Appends text escaped for HTML (json 0) or for a JSON string (json 1). */
static void append_escaped(char **s, size_t *len, const char *t, int json)
{
    char one[8];
    for (; *t; t++) {
        const char *e = NULL;
        if (!json && *t == '&') e = "&amp;";
        else if (!json && *t == '<') e = "&lt;";
        else if (!json && *t == '>') e = "&gt;";
        else if (json && (*t == '"' || *t == '\\')) { snprintf(one, sizeof one, "\\%c", *t); e = one; }
        else if (json && (unsigned char)*t < 0x20) { snprintf(one, sizeof one, "\\u%04x", *t); e = one; }
        if (!e) { one[0] = *t; one[1] = 0; e = one; }
        append(s, len, e);
    }
}

/* The text lines that tesseract reads inside the box. */
static int read_cell(TessBaseAPI *api, TableBox b, TableCellText **texts)
{
    int n = 0;
    *texts = NULL;
    if (b.right - b.left < 4 || b.bottom - b.top < 4) return 0;
    TessBaseAPISetRectangle(api, b.left, b.top, b.right - b.left + 1, b.bottom - b.top + 1);
    TessBaseAPISetPageSegMode(api, PSM_SINGLE_BLOCK);
    if (TessBaseAPIRecognize(api, NULL) != 0) return 0;
    TessResultIterator *ri = TessBaseAPIGetIterator(api);
    if (ri) do {
        char *raw = TessResultIteratorGetUTF8Text(ri, RIL_TEXTLINE);
        char *text = trimmed(raw);
        TessDeleteText(raw);
        int l, t, r, bt;
        if (!text[0] || !TessPageIteratorBoundingBox(TessResultIteratorGetPageIteratorConst(ri), RIL_TEXTLINE, &l, &t, &r, &bt)) {
            free(text);
            continue;
        }
        *texts = realloc(*texts, sizeof **texts * (n + 1));
        TableCellText *c = &(*texts)[n++];
        c->text = text;
        c->bbox.left = l;
        c->bbox.top = t;
        c->bbox.right = r;
        c->bbox.bottom = bt;
        c->conf = TessResultIteratorConfidence(ri, RIL_TEXTLINE) / 100.0f;
    } while (TessResultIteratorNext(ri, RIL_TEXTLINE));
    TessResultIteratorDelete(ri);
    return n;
}

static void fill_table(const Grid *g, TessBaseAPI *api, int num, TableResult *t)
{
    memset(t, 0, sizeof *t);
    t->bound = g->bound;
    t->row_count = g->nh - 1;
    t->col_count = g->nv - 1;
    t->table_type = g->type;
    t->num = num;
    t->confidence = g->confidence;
    t->h_row = malloc(sizeof(int) * t->row_count);
    t->w_col = malloc(sizeof(int) * t->col_count);
    t->num_hline = g->nh;
    t->num_vline = g->nv;
    t->h_line = malloc(sizeof(TableLine) * g->nh);
    t->v_line = malloc(sizeof(TableLine) * g->nv);
    for (int i = 0; i < g->nh; i++) {
        TableLine l = { g->bound.left, g->hy[i][0], g->bound.right, g->hy[i][1] };
        t->h_line[i] = l;
        if (i > 0) t->h_row[i - 1] = g->hy[i][0] - g->hy[i - 1][1];
    }
    for (int i = 0; i < g->nv; i++) {
        TableLine l = { g->vx[i][0], g->bound.top, g->vx[i][1], g->bound.bottom };
        t->v_line[i] = l;
        if (i > 0) t->w_col[i - 1] = g->vx[i][0] - g->vx[i - 1][1];
    }
    t->num_cell = t->row_count * t->col_count;
    t->cell = calloc(t->num_cell, sizeof(TableCell));
    size_t hl = 0, jl = 0;
    append(&t->html, &hl, "<table>");
    append(&t->json, &jl, "{\"table_type\":\"");
    append(&t->json, &jl, g->type);
    append(&t->json, &jl, "\",\"rows\":[");
    for (int r = 0; r < t->row_count; r++) {
        append(&t->html, &hl, "<tr>");
        append(&t->json, &jl, r ? ",[" : "[");
        for (int c = 0; c < t->col_count; c++) {
            TableCell *cell = &t->cell[r * t->col_count + c];
            cell->row1 = cell->row2 = r;
            cell->col1 = cell->col2 = c;
            TableBox b = { g->vx[c][1] + 1, g->hy[r][1] + 1, g->vx[c + 1][0] - 1, g->hy[r + 1][0] - 1 };
            cell->bbox = b;
            TableBox inner = { b.left + 2, b.top + 2, b.right - 2, b.bottom - 2 };
            cell->text_count = api ? read_cell(api, inner, &cell->texts) : 0;
            size_t cl = 0;
            append(&cell->text, &cl, "");
            for (int k = 0; k < cell->text_count; k++) {
                if (k) append(&cell->text, &cl, " ");
                append(&cell->text, &cl, cell->texts[k].text);
            }
            append(&t->html, &hl, "<td>");
            append_escaped(&t->html, &hl, cell->text, 0);
            append(&t->html, &hl, "</td>");
            append(&t->json, &jl, c ? ",\"" : "\"");
            append_escaped(&t->json, &jl, cell->text, 1);
            append(&t->json, &jl, "\"");
        }
        append(&t->html, &hl, "</tr>");
        append(&t->json, &jl, "]");
    }
    append(&t->html, &hl, "</table>");
    append(&t->json, &jl, "]}");
}

/* Detection and recognition run where both the session and the call ask for them. */
int sdk_table_rec_infer(void **handle, const SDK_Data_ImageData *img, TableResult **results, int *num,
                        int enable_table_detection, int enable_ocr, int table_type)
{
    *results = NULL;
    *num = 0;
    Handle *h = *handle;
    if (!is_live(h, K_TABLE) || (h->ocr && (!is_live(h->ocr, K_OCR) || !is_live(h->layout, K_LAYOUT))))
        return e_INVALID_HANDLE;
    if (table_type < T_UNKNOWN || table_type > T_RIMLESS) return e_INVALID_ARG;
    int rc = valid_image(img);
    if (rc != e_SUCCESS) return rc;
    long n = (long)img->width * img->height;
    unsigned char *gray = to_gray(img), *ink = malloc(n);
    int t = otsu(gray, n);
    for (long i = 0; i < n; i++) ink[i] = gray[i] <= t && gray[i] < 160;
    Grid *grids;
    int count = find_grids(ink, img->width, img->height, h->detection && enable_table_detection, table_type, &grids);
    TessBaseAPI *api = h->recognition && enable_ocr ? (h->ocr ? h->ocr->api : h->api) : NULL;
    unsigned char *page = api && count ? set_image(api, img) : NULL;
    if (count) *results = calloc(count, sizeof(TableResult));
    for (int i = 0; i < count; i++) fill_table(&grids[i], api, i, &(*results)[i]);
    if (page) {
        TessBaseAPIClear(api);
        free(page);
    }
    *num = count;
    free(grids);
    free(ink);
    free(gray);
    return e_SUCCESS;
}

int sdk_table_rec_release_result(TableResult **results, int num)
{
    if (!results) return e_INVALID_ARG;
    for (int i = 0; *results && i < num; i++) {
        TableResult *t = &(*results)[i];
        for (int c = 0; c < t->num_cell; c++) {
            for (int k = 0; k < t->cell[c].text_count; k++) free(t->cell[c].texts[k].text);
            free(t->cell[c].texts);
            free(t->cell[c].text);
        }
        free(t->cell);
        free(t->html);
        free(t->json);
        free(t->h_row);
        free(t->w_col);
        free(t->h_line);
        free(t->v_line);
    }
    free(*results);
    *results = NULL;
    return e_SUCCESS;
}
