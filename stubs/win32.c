/* Stand-in for the Windows API that QuietGuard.exe calls under Mono: user32's SetProcessDPIAware and gdi32's
   AddFontMemResourceEx (the install folder's QuietGuard.exe.config maps both DLLs to this library).
   LD_PRELOADed, it also makes fonts added to a PrivateFontCollection visible: libgdiplus hands each collection's
   FcConfig to a pango font map, and pango 1.50 ignores fonts added to that config afterwards, so every added
   font file hands the config to the maps that use it again. Build: gcc -shared -fPIC -o libqgwin32.so win32.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>

typedef struct _FcConfig FcConfig;
typedef int FcBool;
typedef unsigned char FcChar8;

int SetProcessDPIAware(void) { return 1; }

/* The font bytes themselves reach GDI+ through PrivateFontCollection.AddMemoryFont; this only answers for one font. */
void *AddFontMemResourceEx(void *data, uint32_t length, void *reserved, uint32_t *count)
{
    (void)reserved;
    if (!data || !length || !count) return 0;
    *count = 1;
    return data;
}

#define MAPS 64
static struct { void *map; FcConfig *config; } maps[MAPS];
static int used;
static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static void (*set_config)(void *, FcConfig *);

/* The real function, from its library, which its caller has loaded already. */
static void *real(const char *library, const char *name)
{
    void *handle = dlopen(library, RTLD_LAZY | RTLD_NOLOAD);
    return handle ? dlsym(handle, name) : 0;
}

void pango_fc_font_map_set_config(void *map, FcConfig *config)
{
    int i;
    if (!set_config) set_config = (void (*)(void *, FcConfig *))real("libpangoft2-1.0.so.0", "pango_fc_font_map_set_config");
    pthread_mutex_lock(&gate);
    for (i = 0; i < used && maps[i].map != map; i++) ;
    if (i == used && used < MAPS) used++;
    if (i < used) { maps[i].map = map; maps[i].config = config; }
    pthread_mutex_unlock(&gate);
    set_config(map, config);
}

FcBool FcConfigAppFontAddFile(FcConfig *config, const FcChar8 *file)
{
    static FcBool (*add)(FcConfig *, const FcChar8 *);
    FcBool added;
    int i;
    if (!add) add = (FcBool (*)(FcConfig *, const FcChar8 *))real("libfontconfig.so.1", "FcConfigAppFontAddFile");
    added = add(config, file);
    if (!added || !set_config) return added;
    pthread_mutex_lock(&gate);
    for (i = 0; i < used; i++)
        if (maps[i].config == config) set_config(maps[i].map, config);
    pthread_mutex_unlock(&gate);
    return added;
}
