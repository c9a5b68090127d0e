/*
 * Stand-in for the type database library typesd32: reads a type tree file (see shared/DESIGN.md
 * and the README) and answers the calls that the programs make from it. A type's handle is its
 * rank among the type lines, from 1; a database handle is a small number. Records are filled at
 * the byte offsets that the programs read: tagTypeInfo 0 class, 4 subclass; tagComponent 0 type,
 * 4 min, 8 max; tagMember 0 the value as text, 64 bytes in all.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MEMBER_SIZE 64

typedef struct { char *name; int type, min, max; } Component;
typedef struct { char *name; int cls, sub, count; char **words; Component *comps; } TypeDef;
typedef struct { int count; TypeDef *types; } TypeDB;

static TypeDB *open_dbs[64];

static const char *group_subs[] = { "sequence", "choice", "unordered", NULL };
static const char *item_subs[] = { "number", "text", "datetime", "syntax", NULL };

static int find_word(const char **words, const char *word) {
    for (int i = 0; words[i]; i++)
        if (strcmp(words[i], word) == 0) return i;
    return -1;
}

static TypeDB *db_of(void *hDB) {
    size_t i = (size_t)hDB;
    return i >= 1 && i <= 64 ? open_dbs[i - 1] : NULL;
}

static TypeDef *type_of(void *hDB, unsigned short hType) {
    TypeDB *db = db_of(hDB);
    return db && hType >= 1 && hType <= db->count ? &db->types[hType - 1] : NULL;
}

static int handle_of(TypeDB *db, const char *name) {
    for (int i = 0; i < db->count; i++)
        if (strcmp(db->types[i].name, name) == 0) return i + 1;
    return 0;
}

static void free_db(TypeDB *db) {
    for (int i = 0; i < db->count; i++) {
        for (int j = 0; j < db->types[i].count; j++) free(db->types[i].words[j]);
        free(db->types[i].name); free(db->types[i].words); free(db->types[i].comps);
    }
    free(db->types); free(db);
}

/* Reads every type line, then resolves the components by name; a line that breaks the format or
   a component that names no type makes the whole file unreadable. */
void *OpenTypeDB(const char *lpszDBPath, unsigned char byOpenFlags) {
    FILE *f = lpszDBPath ? fopen(lpszDBPath, "r") : NULL;
    if (!f) return NULL;
    TypeDB *db = calloc(1, sizeof(TypeDB));
    char *line = NULL; size_t size = 0; int ok = 1;
    while (ok && getline(&line, &size, f) >= 0) {
        char *kind = strtok(line, " \t\r\n");
        if (!kind || kind[0] == '#') continue;
        char *name = strtok(NULL, " \t\r\n"), *sub = strtok(NULL, " \t\r\n");
        db->types = realloc(db->types, (db->count + 1) * sizeof(TypeDef));
        TypeDef *t = memset(&db->types[db->count++], 0, sizeof(TypeDef));
        t->cls = strcmp(kind, "item") == 0 ? 1 : strcmp(kind, "group") == 0 ? 2 : 0;
        t->sub = sub ? find_word(t->cls == 1 ? item_subs : group_subs, sub) : -1;
        t->name = strdup(name ? name : "");
        ok = t->cls != 0 && t->sub >= 0 && handle_of(db, t->name) == db->count;
        for (char *word; ok && (word = strtok(NULL, " \t\r\n")); t->count++) {
            t->words = realloc(t->words, (t->count + 1) * sizeof(char *));
            t->words[t->count] = strdup(word);
        }
    }
    free(line);
    fclose(f);
    for (int i = 0; ok && i < db->count; i++) {
        TypeDef *t = &db->types[i];
        if (t->cls != 2) continue;
        t->comps = calloc(t->count + 1, sizeof(Component));
        for (int j = 0; ok && j < t->count; j++) {
            Component *c = &t->comps[j];
            char *min = strchr(t->words[j], ':'), *max = min ? strchr(min + 1, ':') : NULL;
            if (min) *min++ = '\0';
            if (max) *max++ = '\0';
            c->type = handle_of(db, t->words[j]);
            c->min = min ? atoi(min) : 1;
            c->max = !min ? 1 : max && strcmp(max, "s") == 0 ? 0 : max ? atoi(max) : -1;
            ok = c->type != 0 && (!min || max) && c->max >= 0;
        }
    }
    for (int i = 0; ok && i < 64; i++)
        if (!open_dbs[i]) { open_dbs[i] = db; return (void *)(size_t)(i + 1); }
    free_db(db);
    return NULL;
}

int CloseTypeDB(void *hDB) {
    TypeDB *db = db_of(hDB);
    if (!db) return 0;
    open_dbs[(size_t)hDB - 1] = NULL;
    free_db(db);
    return 1;
}

unsigned short GetTypeHandle(void *hDB, const char *lpszPathName) {
    TypeDB *db = db_of(hDB);
    return db && lpszPathName ? handle_of(db, lpszPathName) : 0;
}

unsigned short GetMaxHType(void *hDB) {
    TypeDB *db = db_of(hDB);
    return db ? db->count : 0;
}

char *GetTypeName(void *hDB, unsigned short hType, char *lpszTypeName, unsigned short wLen) {
    TypeDef *t = type_of(hDB, hType);
    if (!t || wLen == 0) return NULL;
    snprintf(lpszTypeName, wLen, "%s", t->name);
    return lpszTypeName;
}

int GetTypeInfo(void *hDB, unsigned short hType, int *typeInfo) {
    TypeDef *t = type_of(hDB, hType);
    if (!t) return 0;
    typeInfo[0] = t->cls;
    typeInfo[1] = t->sub;
    return 1;
}

unsigned short GetComponentCount(void *hDB, unsigned short hType) {
    TypeDef *t = type_of(hDB, hType);
    return t && t->cls == 2 ? t->count : 0;
}

int GetComponent(void *hDB, unsigned short hType, unsigned short wIndex, int *lpComponent) {
    TypeDef *t = type_of(hDB, hType);
    if (!t || t->cls != 2 || wIndex >= t->count) return 0;
    lpComponent[0] = t->comps[wIndex].type;
    lpComponent[1] = t->comps[wIndex].min;
    lpComponent[2] = t->comps[wIndex].max;
    return 1;
}

unsigned short GetMemberCount(void *hDB, unsigned short hType) {
    TypeDef *t = type_of(hDB, hType);
    return t && t->cls == 1 ? t->count : 0;
}

int GetMember(void *hDB, unsigned short hType, unsigned short wIndex, char *lpmb) {
    TypeDef *t = type_of(hDB, hType);
    if (!t || t->cls != 1 || wIndex >= t->count) return 0;
    snprintf(lpmb, MEMBER_SIZE, "%s", t->words[wIndex]);
    return 1;
}
