/* Stand-in for the Windows DLLs that VBIRecorder and Mono call into: ole32's CoCreateInstance and
 * CreateBindCtx, and kernel32's AttachConsole (mapped here by VBIRecorder.exe.config). Built as
 * libole32.so, whose SONAME lets Mono's own ole32.dll imports find it once DirectShowLib has
 * loaded it. */

typedef int (*class_factory)(const void *clsid, const void *iid, void **ppv);

static class_factory factory;

#define REGDB_E_CLASSNOTREG ((int)0x80040154)

/* Called by DirectShowLib when it is loaded; CoCreateInstance hands on to it. */
void RegisterClassFactory(class_factory create)
{
    factory = create;
}

int CoCreateInstance(const void *clsid, void *outer, unsigned int context, const void *iid, void **ppv)
{
    if (!factory) {
        *ppv = 0;
        return REGDB_E_CLASSNOTREG;
    }
    return factory(clsid, iid, ppv);
}

/* No bind context is needed to bind the stand-in's devices. */
int CreateBindCtx(unsigned int reserved, void **ppbc)
{
    *ppbc = 0;
    return 0;
}

/* The process already has the terminal's streams. */
int AttachConsole(int process_id)
{
    return 1;
}
