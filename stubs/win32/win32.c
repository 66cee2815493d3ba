/*
 * Stand-in for the Windows system libraries user32.dll, kernel32.dll, gdi32.dll and winmm.dll
 * under Mono on Linux. Writer.exe.config maps those four DLL names to this library, which exports
 * exactly the entry points the program declares. Every call is handed to the managed bridge
 * WriterStandIn.dll (beside this library), loaded on first use through Mono's embedding API, so
 * the program needs no registration call. Build: gcc -shared -fPIC -o libwin32standin.so win32.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef intptr_t P;
typedef P (*handler_t)(int fn, P a, P b, P c, P d, P e, P f);
static handler_t handler;
static int tried;

/* Loads WriterStandIn.dll into the running domain and asks StandIn.Bridge.Start for the
   function pointer of its dispatcher. */
static handler_t bridge(void)
{
    if (handler || tried) return handler;
    tried = 1;
    void *(*domain_get)(void) = dlsym(RTLD_DEFAULT, "mono_domain_get");
    void *(*assembly_open)(void *, const char *) = dlsym(RTLD_DEFAULT, "mono_domain_assembly_open");
    void *(*get_image)(void *) = dlsym(RTLD_DEFAULT, "mono_assembly_get_image");
    void *(*class_from_name)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
    void *(*method_from_name)(void *, const char *, int) = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
    void *(*invoke)(void *, void *, void **, void **) = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    void *(*unbox)(void *) = dlsym(RTLD_DEFAULT, "mono_object_unbox");
    Dl_info info;
    char path[4096];
    if (!domain_get || !assembly_open || !invoke || !dladdr((void *)bridge, &info)) return 0;
    snprintf(path, sizeof path, "%s", info.dli_fname);
    char *slash = strrchr(path, '/');
    snprintf(slash ? slash + 1 : path, sizeof path - (slash ? slash + 1 - path : 0), "WriterStandIn.dll");
    void *assembly = assembly_open(domain_get(), path);
    void *klass = assembly ? class_from_name(get_image(assembly), "StandIn", "Bridge") : 0;
    void *method = klass ? method_from_name(klass, "Start", 0) : 0;
    void *exc = 0;
    void *result = method ? invoke(method, 0, 0, &exc) : 0;
    if (!result || exc) { fprintf(stderr, "win32 stand-in: %s not usable\n", path); return 0; }
    handler = *(handler_t *)unbox(result);
    return handler;
}

static P call(int fn, P a, P b, P c, P d, P e, P f)
{
    handler_t h = bridge();
    return h ? h(fn, a, b, c, d, e, f) : 0;
}
#define F0(n, id) P n(void) { return call(id, 0, 0, 0, 0, 0, 0); }
#define F1(n, id) P n(P a) { return call(id, a, 0, 0, 0, 0, 0); }
#define F2(n, id) P n(P a, P b) { return call(id, a, b, 0, 0, 0, 0); }
#define F3(n, id) P n(P a, P b, P c) { return call(id, a, b, c, 0, 0, 0); }
#define F4(n, id) P n(P a, P b, P c, P d) { return call(id, a, b, c, d, 0, 0); }
#define F6(n, id) P n(P a, P b, P c, P d, P e, P f) { return call(id, a, b, c, d, e, f); }

/* user32. SendMessageW receives UTF-16 strings (CharSet.Unicode); SendMessage and SendMessageA
   receive UTF-8 (CharSet.Auto or none). The id tells the bridge which. */
F4(SendMessageW, 1)
F4(SendMessage, 2)
F4(SendMessageA, 2)
F4(PostMessage, 3)
F4(SetWindowsHookEx, 4)
F1(UnhookWindowsHookEx, 5)
F4(CallNextHookEx, 6)
F0(GetForegroundWindow, 7)
F2(IsChild, 8)
F1(GetAsyncKeyState, 9)
/* kernel32 */
F1(LoadLibrary, 10)
F2(GetProcAddress, 11)
F1(GetModuleHandle, 12)
/* gdi32 */
F2(GetDeviceCaps, 13)
F2(SetGraphicsMode, 14)
F2(SetWorldTransform, 15)
/* winmm */
F4(mciSendString, 16)
F2(waveOutGetVolume, 17)
F2(waveOutSetVolume, 18)
F6(waveInOpen, 19)
F3(waveInPrepareHeader, 20)
F3(waveInUnprepareHeader, 21)
F3(waveInAddBuffer, 22)
F1(waveInStart, 23)
F1(waveInReset, 24)
F1(waveInClose, 25)
