/*
 * Stand-in for the browser's TranslateKit library (the on-device translation engine that the host
 * loads from the path in Local State), which cannot be had here. It exports the seven functions the
 * host calls, with the same signatures, and does real but plain work: it reads the package list the
 * host sends, loads a word list from each pack through the host's storage callbacks, and translates
 * word by word, leaving words it does not know as they are. Pairs without English go through
 * English, as the host expects (de -> en -> fr).
 *
 * Word list: the file "words.tsv" in the pack's root. One entry a line: a word in the pack's first
 * language, a tab, the word in its second language (for the pack "en_ja": English, then Japanese).
 * Blank lines and lines starting with '#' are skipped. Both directions are served from it.
 *
 * Build: gcc -shared -fPIC -O2 -o libtranslatekit.so translatekit.c
 */
#include <stdbool.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct { const char *data; size_t size; } Buffer;

typedef bool (*FileExistsFn)(const char *name, size_t size, bool *is_directory, uintptr_t user);
typedef uintptr_t (*OpenMapFn)(const char *name, size_t size, uintptr_t user);
typedef void (*DeleteMapFn)(uintptr_t map, uintptr_t user);
typedef const void *(*MapDataFn)(uintptr_t map, uintptr_t user);
typedef uint64_t (*MapLengthFn)(uintptr_t map, uintptr_t user);
typedef void (*TranslateCallback)(Buffer output, uintptr_t user);

static struct {
    FileExistsFn file_exists;
    OpenMapFn open_map;
    DeleteMapFn delete_map;
    MapDataFn map_data;
    MapLengthFn map_length;
    uintptr_t user;
} storage;

typedef struct { char *language1, *language2, *root; } Package;
typedef struct { Package *items; size_t count; } Kit;

typedef struct { char *from, *to; } Entry;
/* One step of a translation: the entries of one pack, read in one direction. */
typedef struct { Entry *entries; size_t count; } Step;
typedef struct { Step steps[2]; size_t count; } Translator;

static char *copy_text(const char *data, size_t size)
{
    char *text = malloc(size + 1);
    if (!text) return NULL;
    memcpy(text, data, size);
    text[size] = '\0';
    return text;
}

static void free_packages(Kit *kit)
{
    for (size_t i = 0; i < kit->count; i++) {
        free(kit->items[i].language1);
        free(kit->items[i].language2);
        free(kit->items[i].root);
    }
    free(kit->items);
    kit->items = NULL;
    kit->count = 0;
}

static void free_step(Step *step)
{
    for (size_t i = 0; i < step->count; i++) {
        free(step->entries[i].from);
        free(step->entries[i].to);
    }
    free(step->entries);
}

/* Protocol buffer reading: varints and length-delimited fields, as the host writes them. */
static bool read_varint(const unsigned char **at, const unsigned char *end, uint64_t *value)
{
    *value = 0;
    for (int shift = 0; *at < end && shift < 64; shift += 7) {
        unsigned char byte = *(*at)++;
        *value |= (uint64_t)(byte & 0x7F) << shift;
        if (!(byte & 0x80)) return true;
    }
    return false;
}

/* Reads one field; a length-delimited one is returned in data/size, a varint one is skipped. */
static bool read_field(const unsigned char **at, const unsigned char *end, uint64_t *field,
                       const unsigned char **data, uint64_t *size)
{
    uint64_t key, value;
    if (!read_varint(at, end, &key)) return false;
    *field = key >> 3;
    *data = NULL;
    *size = 0;
    switch (key & 7) {
    case 0:
        return read_varint(at, end, &value);
    case 2:
        if (!read_varint(at, end, &value) || value > (uint64_t)(end - *at)) return false;
        *data = *at;
        *size = value;
        *at += value;
        return true;
    default:
        return false;
    }
}

static bool parse_package(const unsigned char *at, const unsigned char *end, Package *package)
{
    memset(package, 0, sizeof *package);
    while (at < end) {
        uint64_t field, size;
        const unsigned char *data;
        if (!read_field(&at, end, &field, &data, &size)) return false;
        if (!data) continue;
        char **slot = field == 1 ? &package->language1 : field == 2 ? &package->language2
                    : field == 3 ? &package->root : NULL;
        if (!slot) continue;
        free(*slot);
        *slot = copy_text((const char *)data, size);
    }
    return package->language1 && package->language2 && package->root;
}

/* Loads "<root>\words.tsv" through the storage callbacks, read from `from` to `to`. */
static bool load_step(const Package *package, const char *from, const char *to, Step *step)
{
    bool forward = strcasecmp(package->language1, from) == 0 && strcasecmp(package->language2, to) == 0;
    bool backward = strcasecmp(package->language2, from) == 0 && strcasecmp(package->language1, to) == 0;
    if (!forward && !backward) return false;

    size_t path_size = strlen(package->root) + sizeof "\\words.tsv";
    char *path = malloc(path_size);
    if (!path) return false;
    strcpy(path, package->root);
    strcat(path, "\\words.tsv");
    bool is_directory = false;
    uintptr_t map = 0;
    if (storage.file_exists && storage.file_exists(path, strlen(path), &is_directory, storage.user) && !is_directory)
        map = storage.open_map(path, strlen(path), storage.user);
    free(path);
    if (!map) return false;

    const char *data = storage.map_data(map, storage.user);
    uint64_t length = storage.map_length(map, storage.user);
    char *text = data ? copy_text(data, (size_t)length) : NULL;
    storage.delete_map(map, storage.user);
    if (!text) return false;

    memset(step, 0, sizeof *step);
    size_t capacity = 0;
    for (char *line = text, *next; line; line = next) {
        next = strchr(line, '\n');
        if (next) *next++ = '\0';
        size_t size = strlen(line);
        if (size && line[size - 1] == '\r') line[--size] = '\0';
        char *tab = strchr(line, '\t');
        if (line[0] == '#' || !tab || tab == line || !tab[1]) continue;
        *tab = '\0';
        if (step->count == capacity) {
            capacity = capacity ? capacity * 2 : 64;
            Entry *grown = realloc(step->entries, capacity * sizeof *grown);
            if (!grown) break;
            step->entries = grown;
        }
        Entry *entry = &step->entries[step->count++];
        entry->from = strdup(forward ? line : tab + 1);
        entry->to = strdup(forward ? tab + 1 : line);
    }
    free(text);
    return true;
}

static bool load_direct(const Kit *kit, const char *from, const char *to, Step *step)
{
    for (size_t i = 0; i < kit->count; i++)
        if (load_step(&kit->items[i], from, to, step)) return true;
    return false;
}

static const char *lookup(const Step *step, const char *word, size_t size)
{
    for (size_t i = 0; i < step->count; i++)
        if (strlen(step->entries[i].from) == size && strncasecmp(step->entries[i].from, word, size) == 0)
            return step->entries[i].to;
    return NULL;
}

/* A word is a run of bytes that are neither ASCII white space nor ASCII punctuation. */
static bool is_separator(unsigned char c)
{
    return c < 0x80 && (c <= ' ' || (c >= '!' && c <= '/') || (c >= ':' && c <= '@')
                        || (c >= '[' && c <= '`') || (c >= '{' && c <= 0x7F));
}

static char *translate_step(const Step *step, const char *input, size_t size, size_t *output_size)
{
    size_t capacity = size * 2 + 16, used = 0;
    char *output = malloc(capacity);
    if (!output) return NULL;
    for (size_t at = 0; at < size;) {
        size_t end = at;
        bool word = !is_separator((unsigned char)input[at]);
        while (end < size && is_separator((unsigned char)input[end]) != word) end++;
        const char *piece = input + at;
        size_t piece_size = end - at;
        const char *found = word ? lookup(step, piece, piece_size) : NULL;
        if (found) {
            piece = found;
            piece_size = strlen(found);
        }
        if (used + piece_size > capacity) {
            capacity = (used + piece_size) * 2;
            char *grown = realloc(output, capacity);
            if (!grown) { free(output); return NULL; }
            output = grown;
        }
        memcpy(output + used, piece, piece_size);
        used += piece_size;
        at = end;
    }
    *output_size = used;
    return output;
}

EXPORT void InitializeStorageBackend(FileExistsFn file_exists, OpenMapFn open_map, DeleteMapFn delete_map,
                                     MapDataFn map_data, MapLengthFn map_length, uintptr_t user)
{
    storage.file_exists = file_exists;
    storage.open_map = open_map;
    storage.delete_map = delete_map;
    storage.map_data = map_data;
    storage.map_length = map_length;
    storage.user = user;
}

EXPORT uintptr_t CreateTranslateKit(void)
{
    return (uintptr_t)calloc(1, sizeof(Kit));
}

EXPORT void DeleteTranslateKit(uintptr_t handle)
{
    Kit *kit = (Kit *)handle;
    if (!kit) return;
    free_packages(kit);
    free(kit);
}

EXPORT bool TranslateKitSetLanguagePackages(uintptr_t handle, Buffer config)
{
    Kit *kit = (Kit *)handle;
    if (!kit || (!config.data && config.size)) return false;
    free_packages(kit);
    const unsigned char *at = (const unsigned char *)config.data, *end = at + config.size;
    while (at < end) {
        uint64_t field, size;
        const unsigned char *data;
        if (!read_field(&at, end, &field, &data, &size)) return false;
        if (field != 1 || !data) continue;
        Package *grown = realloc(kit->items, (kit->count + 1) * sizeof *grown);
        if (!grown) return false;
        kit->items = grown;
        if (!parse_package(data, data + size, &kit->items[kit->count])) {
            Package *package = &kit->items[kit->count];
            free(package->language1);
            free(package->language2);
            free(package->root);
            return false;
        }
        kit->count++;
    }
    return true;
}

EXPORT uintptr_t TranslateKitCreateTranslator(uintptr_t handle, Buffer source, Buffer target)
{
    Kit *kit = (Kit *)handle;
    if (!kit || !source.data || !target.data) return 0;
    char *from = copy_text(source.data, source.size);
    char *to = copy_text(target.data, target.size);
    Translator *translator = calloc(1, sizeof *translator);
    if (from && to && translator) {
        if (load_direct(kit, from, to, &translator->steps[0])) {
            translator->count = 1;
        } else if (strcasecmp(from, "en") != 0 && strcasecmp(to, "en") != 0
                   && load_direct(kit, from, "en", &translator->steps[0])) {
            /* A pair through English needs both halves. */
            if (load_direct(kit, "en", to, &translator->steps[1])) translator->count = 2;
            else free_step(&translator->steps[0]);
        }
    }
    bool ok = translator && translator->count > 0;
    free(from);
    free(to);
    if (!ok && translator) {
        for (size_t i = 0; i < translator->count; i++) free_step(&translator->steps[i]);
        free(translator);
        return 0;
    }
    return (uintptr_t)translator;
}

EXPORT void DeleteTranslator(uintptr_t handle)
{
    Translator *translator = (Translator *)handle;
    if (!translator) return;
    for (size_t i = 0; i < translator->count; i++) free_step(&translator->steps[i]);
    free(translator);
}

EXPORT bool TranslatorTranslate(uintptr_t handle, Buffer input, TranslateCallback callback, uintptr_t user)
{
    Translator *translator = (Translator *)handle;
    if (!translator || !callback || (!input.data && input.size)) return false;
    char *text = copy_text(input.data ? input.data : "", input.size);
    size_t size = input.size;
    for (size_t i = 0; text && i < translator->count; i++) {
        size_t next_size = 0;
        char *next = translate_step(&translator->steps[i], text, size, &next_size);
        free(text);
        text = next;
        size = next_size;
    }
    if (!text) return false;
    Buffer output = { text, size };
    callback(output, user);
    free(text);
    return true;
}
