/*
 * Stand-in for the Windows shell's ShellLink COM object, reached through ole32's
 * CoCreateInstance, so that Deploy.CreateLink runs under Mono on Linux. Built to libole32.so and
 * found through LD_LIBRARY_PATH. CoCreateInstance hands out one object that answers IUnknown,
 * IShellLinkW and IPersistFile. SetPath, SetArguments, SetWorkingDirectory and SetIconLocation keep
 * their UTF-16 values; Save writes them as UTF-8 text lines to the named file, reading backslashes
 * in its name as '/'. Every other slot returns E_NOTIMPL.
 */
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL ((HRESULT)0x80004005)

static const GUID IID_IUnknown = { 0x00000000, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IShellLinkW = { 0x000214F9, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IPersistFile = { 0x0000010B, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

enum { TARGET, ARGUMENTS, WORKDIR, ICON, FIELDS };
static const char *field_names[FIELDS] = { "Target", "Arguments", "WorkingDirectory", "IconLocation" };

typedef struct {
    void **link_vtbl;
    void **persist_vtbl;
    int refs;
    WCHAR *fields[FIELDS];
    int icon_index;
} ShellLink;

static ShellLink *from_link(void *self) { return (ShellLink *)self; }
static ShellLink *from_persist(void *self) { return (ShellLink *)((char *)self - offsetof(ShellLink, persist_vtbl)); }

static HRESULT query(ShellLink *obj, const GUID *iid, void **out)
{
    if (!memcmp(iid, &IID_IUnknown, sizeof(GUID)) || !memcmp(iid, &IID_IShellLinkW, sizeof(GUID)))
        *out = &obj->link_vtbl;
    else if (!memcmp(iid, &IID_IPersistFile, sizeof(GUID)))
        *out = &obj->persist_vtbl;
    else {
        *out = NULL;
        return E_NOINTERFACE;
    }
    obj->refs++;
    return S_OK;
}

static uint32_t release(ShellLink *obj)
{
    int refs = --obj->refs;
    if (refs == 0) {
        for (int i = 0; i < FIELDS; i++)
            free(obj->fields[i]);
        free(obj);
    }
    return refs;
}

static HRESULT link_query(void *self, const GUID *iid, void **out) { return query(from_link(self), iid, out); }
static uint32_t link_addref(void *self) { return ++from_link(self)->refs; }
static uint32_t link_release(void *self) { return release(from_link(self)); }
static HRESULT persist_query(void *self, const GUID *iid, void **out) { return query(from_persist(self), iid, out); }
static uint32_t persist_addref(void *self) { return ++from_persist(self)->refs; }
static uint32_t persist_release(void *self) { return release(from_persist(self)); }
static HRESULT not_impl(void) { return E_NOTIMPL; }

static HRESULT keep(ShellLink *obj, int field, const WCHAR *value)
{
    size_t len = 0;
    while (value && value[len])
        len++;
    WCHAR *copy = malloc((len + 1) * sizeof(WCHAR));
    if (!copy)
        return E_FAIL;
    if (len)
        memcpy(copy, value, len * sizeof(WCHAR));
    copy[len] = 0;
    free(obj->fields[field]);
    obj->fields[field] = copy;
    return S_OK;
}

static HRESULT set_path(void *self, const WCHAR *v) { return keep(from_link(self), TARGET, v); }
static HRESULT set_arguments(void *self, const WCHAR *v) { return keep(from_link(self), ARGUMENTS, v); }
static HRESULT set_working_directory(void *self, const WCHAR *v) { return keep(from_link(self), WORKDIR, v); }
static HRESULT set_icon_location(void *self, const WCHAR *v, int index)
{
    from_link(self)->icon_index = index;
    return keep(from_link(self), ICON, v);
}

/* Writes UTF-16 text as UTF-8, joining surrogate pairs. */
static void put_utf8(FILE *f, const WCHAR *s)
{
    for (; s && *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80)
            fputc(c, f);
        else if (c < 0x800)
            fprintf(f, "%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000)
            fprintf(f, "%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else
            fprintf(f, "%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
}

static HRESULT save(void *self, const WCHAR *name, int remember)
{
    ShellLink *obj = from_persist(self);
    char *path = NULL;
    size_t size = 0;
    FILE *buf = open_memstream(&path, &size);
    put_utf8(buf, name);
    fclose(buf);
    for (char *p = path; *p; p++)
        if (*p == '\\')
            *p = '/';
    FILE *f = fopen(path, "w");
    free(path);
    if (!f)
        return E_FAIL;
    for (int i = 0; i < FIELDS; i++) {
        fprintf(f, "%s=", field_names[i]);
        put_utf8(f, obj->fields[i]);
        if (i == ICON)
            fprintf(f, ",%d", obj->icon_index);
        fputc('\n', f);
    }
    (void)remember;
    return fclose(f) ? E_FAIL : S_OK;
}

static void *link_vtbl[] = {
    link_query, link_addref, link_release,
    not_impl, /* GetPath */
    not_impl, /* GetIDList */
    not_impl, /* SetIDList */
    not_impl, /* GetDescription */
    not_impl, /* SetDescription */
    not_impl, /* GetWorkingDirectory */
    set_working_directory,
    not_impl, /* GetArguments */
    set_arguments,
    not_impl, /* GetHotkey */
    not_impl, /* SetHotkey */
    not_impl, /* GetShowCmd */
    not_impl, /* SetShowCmd */
    not_impl, /* GetIconLocation */
    set_icon_location,
    not_impl, /* SetRelativePath */
    not_impl, /* Resolve */
    set_path,
};

static void *persist_vtbl[] = {
    persist_query, persist_addref, persist_release,
    not_impl, /* GetClassID */
    not_impl, /* IsDirty */
    not_impl, /* Load */
    save,
    not_impl, /* SaveCompleted */
    not_impl, /* GetCurFile */
};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    ShellLink *obj = calloc(1, sizeof(ShellLink));
    if (!obj)
        return E_FAIL;
    obj->link_vtbl = link_vtbl;
    obj->persist_vtbl = persist_vtbl;
    (void)clsid; (void)outer; (void)context;
    HRESULT hr = query(obj, iid, out);
    if (hr != S_OK)
        free(obj);
    return hr;
}
