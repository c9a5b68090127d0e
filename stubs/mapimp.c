/*
 * Stand-in for the map importer mapimp: ImportMap reads a map source document (.mmx, the XML that
 * Mms saves) into memory and hands back a handle to it, which the mapsdb32 stand-in saves and
 * closes. A file that can't be read or holds no MMS document gives a null handle.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { size_t size; char *text; } MapSource;

void *ImportMap(const char *lpszMMXFileName) {
    FILE *f = lpszMMXFileName ? fopen(lpszMMXFileName, "rb") : NULL;
    if (!f) return NULL;
    MapSource *map = calloc(1, sizeof(MapSource));
    char buffer[4096];
    for (size_t n; (n = fread(buffer, 1, sizeof buffer, f)) > 0; map->size += n) {
        map->text = realloc(map->text, map->size + n + 1);
        memcpy(map->text + map->size, buffer, n);
        map->text[map->size + n] = '\0';
    }
    fclose(f);
    if (!map->text || !strstr(map->text, "<MMS")) {
        free(map->text);
        free(map);
        return NULL;
    }
    return map;
}
