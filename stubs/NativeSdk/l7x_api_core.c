/* Stand-in for the native l7x translation SDK shim (libl7x_api_core.so): the C API that
 * Cylania.Translator.NativeSdk calls (L7xNative). A model folder <from>_<to>/1/ holds dictionary.txt
 * ("source=target" per line, # comments); text and the text of .docx/.odt files are translated
 * word for word from it (unknown words kept). An empty licence key runs in evaluation mode;
 * every non-empty key is refused. The hardware id is derived from /etc/machine-id. */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <minizip/unzip.h>
#include <minizip/zip.h>

typedef struct { char *source, *target; } entry_t;
typedef struct { entry_t *entries; int count; } translator_t;

static __thread char last_error[4200];

static void set_error(const char *message, const char *detail)
{
    snprintf(last_error, sizeof last_error, "%s%s", message, detail ? detail : "");
}

const char *l7x_c_get_last_error(void) { return last_error; }

int l7x_c_get_hardware_id(char *out, int cap)
{
    char id[64] = "", formatted[32];
    FILE *f = fopen("/etc/machine-id", "r");
    if (!f || !fgets(id, sizeof id, f)) { if (f) fclose(f); set_error("No machine id.", NULL); return -1; }
    fclose(f);
    uint64_t h = 1469598103934665603ULL; /* FNV-1a over the id, salted with the SDK name */
    for (const char *p = "l7x:"; *p; p++) h = (h ^ (unsigned char)*p) * 1099511628211ULL;
    for (const char *p = id; *p && *p != '\n'; p++) h = (h ^ (unsigned char)*p) * 1099511628211ULL;
    int n = snprintf(formatted, sizeof formatted, "%04X-%04X-%04X-%04X", (unsigned)(h >> 48) & 0xFFFF,
                     (unsigned)(h >> 32) & 0xFFFF, (unsigned)(h >> 16) & 0xFFFF, (unsigned)h & 0xFFFF);
    if (n + 1 > cap) return -(n + 1);
    memcpy(out, formatted, n + 1);
    return 0;
}

void *l7x_c_translator_create(const char *model_path, const char *from, const char *to,
                              const char *license_key, const char *license_password, int use_hardware_id, int reserved)
{
    (void)license_password; (void)use_hardware_id; (void)reserved;
    if (license_key && *license_key) { set_error("The licence key is not valid for this machine.", NULL); return NULL; }
    char path[4096], line[1024];
    snprintf(path, sizeof path, "%s/dictionary.txt", model_path);
    FILE *f = fopen(path, "r");
    if (!f) { set_error("No dictionary in the model folder: ", path); return NULL; }
    translator_t *t = calloc(1, sizeof *t);
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *eq = strchr(line, '=');
        if (line[0] == '#' || !eq || eq == line) continue;
        *eq = 0;
        t->entries = realloc(t->entries, (t->count + 1) * sizeof *t->entries);
        for (char *p = line; *p; p++) *p = tolower((unsigned char)*p);
        t->entries[t->count].source = strdup(line);
        t->entries[t->count++].target = strdup(eq + 1);
    }
    fclose(f);
    fprintf(stderr, "l7x stand-in: %s->%s loaded in evaluation mode (%d words)\n", from, to, t->count);
    return t;
}

void l7x_c_translator_destroy(void *handle)
{
    translator_t *t = handle;
    if (!t) return;
    for (int i = 0; i < t->count; i++) { free(t->entries[i].source); free(t->entries[i].target); }
    free(t->entries);
    free(t);
}

static int is_word_byte(unsigned char c, int first) { return isalpha(c) || c >= 0x80 || (!first && c == '\''); }

/* Translates the words of text[0..len) (in markup: outside tags and entities) into a new string. */
static char *translate(const translator_t *t, const char *text, size_t len, int markup, size_t *out_len)
{
    size_t cap = len * 4 + 64, n = 0;
    char *out = malloc(cap), word[256];
    for (size_t i = 0; i < len;) {
        unsigned char c = text[i];
        if (markup && (c == '<' || c == '&')) {
            size_t end = i;
            while (end < len && text[end] != (c == '<' ? '>' : ';')) end++;
            end = end < len ? end + 1 : len;
            if (n + end - i >= cap) out = realloc(out, cap = (cap + end - i) * 2);
            memcpy(out + n, text + i, end - i); n += end - i; i = end;
            continue;
        }
        if (!is_word_byte(c, 1)) { out[n++] = c; i++; continue; }
        size_t start = i;
        while (i < len && is_word_byte(text[i], 0)) i++;
        size_t wlen = i - start < sizeof word ? i - start : sizeof word - 1;
        for (size_t k = 0; k < wlen; k++) word[k] = tolower((unsigned char)text[start + k]);
        word[wlen] = 0;
        const char *target = NULL;
        for (int k = 0; k < t->count && !target; k++)
            if (!strcmp(t->entries[k].source, word) && *t->entries[k].target) target = t->entries[k].target;
        size_t tlen = target ? strlen(target) : i - start;
        if (n + tlen + 1 >= cap) out = realloc(out, cap = (cap + tlen) * 2);
        memcpy(out + n, target ? target : text + start, tlen);
        if (target && isupper((unsigned char)text[start])) out[n] = toupper((unsigned char)out[n]);
        n += tlen;
        if (n + 1 >= cap) out = realloc(out, cap *= 2);
    }
    out[n] = 0;
    *out_len = n;
    return out;
}

int l7x_c_translator_translate_text(void *handle, const char *text, char *out, int cap)
{
    if (!handle || !text) { set_error("No translator or text.", NULL); return -1; }
    size_t len;
    char *result = translate(handle, text, strlen(text), 0, &len);
    int needed = (int)len + 1;
    if (needed <= cap) memcpy(out, result, needed);
    free(result);
    return needed <= cap ? 0 : -needed;
}

/* .docx: word/document.xml, .odt: content.xml get their text translated; every other entry is copied. */
int l7x_c_translator_translate_file(void *handle, const char *from_path, const char *to_path, int use_aligner)
{
    (void)use_aligner;
    const char *ext = strrchr(from_path, '.');
    const char *text_entry = !ext ? NULL : !strcasecmp(ext, ".docx") ? "word/document.xml" : !strcasecmp(ext, ".odt") ? "content.xml" : NULL;
    if (!handle || !text_entry) { set_error("Unsupported document: ", from_path); return -1; }
    unzFile in = unzOpen64(from_path);
    if (!in) { set_error("Not a document archive: ", from_path); return -1; }
    zipFile out = zipOpen64(to_path, APPEND_STATUS_CREATE);
    if (!out) { unzClose(in); set_error("Cannot write: ", to_path); return -1; }
    int status = unzGoToFirstFile(in), failed = 0;
    while (status == UNZ_OK && !failed) {
        char name[1024];
        unz_file_info64 info;
        unzGetCurrentFileInfo64(in, &info, name, sizeof name, NULL, 0, NULL, 0);
        char *data = malloc(info.uncompressed_size + 1);
        failed = unzOpenCurrentFile(in) != UNZ_OK
                 || unzReadCurrentFile(in, data, (unsigned)info.uncompressed_size) != (int)info.uncompressed_size;
        unzCloseCurrentFile(in);
        size_t len = info.uncompressed_size;
        char *written = data;
        if (!failed && !strcmp(name, text_entry)) written = translate(handle, data, len, 1, &len);
        zip_fileinfo zi = { 0 };
        zi.dosDate = info.dosDate;
        failed = failed || zipOpenNewFileInZip64(out, name, &zi, NULL, 0, NULL, 0, NULL, info.compression_method,
                                                  info.compression_method ? Z_DEFAULT_COMPRESSION : 0, len > 0xFFFFFFFFu) != ZIP_OK
                 || zipWriteInFileInZip(out, written, (unsigned)len) != ZIP_OK || zipCloseFileInZip(out) != ZIP_OK;
        if (written != data) free(written);
        free(data);
        status = unzGoToNextFile(in);
    }
    unzClose(in);
    zipClose(out, NULL);
    if (failed) { set_error("Could not translate the document: ", from_path); remove(to_path); return -1; }
    return 0;
}
