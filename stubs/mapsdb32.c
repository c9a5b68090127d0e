/*
 * Stand-in for the map source library mapsdb32: SaveMapFile writes a map that the mapimp stand-in
 * imported to the map source file, first keeping an older file as <file>.bak when nBackup is not
 * zero; CloseMapFile frees the map. Both answer 1 when they succeed, else 0.
 */
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

typedef struct { size_t size; char *text; } MapSource;

int SaveMapFile(void *hMSF, const char *lpszFileName, short nBackup) {
    MapSource *map = hMSF;
    if (!map || !lpszFileName) return 0;
    if (nBackup && access(lpszFileName, F_OK) == 0) {
        char backup[4096];
        snprintf(backup, sizeof backup, "%s.bak", lpszFileName);
        if (rename(lpszFileName, backup) != 0) return 0;
    }
    FILE *f = fopen(lpszFileName, "wb");
    if (!f) return 0;
    int written = fwrite(map->text, 1, map->size, f) == map->size;
    return (fclose(f) == 0) & written;
}

int CloseMapFile(void *hMSF) {
    MapSource *map = hMSF;
    if (!map) return 0;
    free(map->text);
    free(map);
    return 1;
}
