/*
 * Stand-in for the browser (there is none here), part one (part two is navegador.sh).
 * Under Debian's Mono, Process.Start(url) never reaches a browser: the runtime looks for a
 * program named like the URL and, not finding one, gives up (it finds xdg-open but never runs
 * it). Loaded with LD_PRELOAD and with NAVEGADOR set (to navegador.sh), this library lets that
 * search find the URL and runs, in its place, $NAVEGADOR with the URL.
 * Build: make -C stubs
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

/* The URL inside a path such as /cwd/http://127.0.0.1:30000/, or NULL. */
static const char *url(const char *ruta)
{
    const char *p = ruta ? strstr(ruta, "://") : NULL;
    if (!p || !getenv("NAVEGADOR")) return NULL;
    while (p > ruta && p[-1] != '/') p--;
    return p;
}

int access(const char *ruta, int modo)
{
    static int (*real)(const char *, int);
    if (!real) real = (int (*)(const char *, int))dlsym(RTLD_NEXT, "access");
    return url(ruta) ? 0 : real(ruta, modo);
}

int stat(const char *ruta, struct stat *st)
{
    static int (*real)(const char *, struct stat *);
    if (!real) real = (int (*)(const char *, struct stat *))dlsym(RTLD_NEXT, "stat");
    if (!url(ruta)) return real(ruta, st);
    memset(st, 0, sizeof *st);
    st->st_mode = S_IFREG | 0755;
    return 0;
}

int execve(const char *ruta, char *const argv[], char *const envp[])
{
    static int (*real)(const char *, char *const[], char *const[]);
    if (!real) real = (int (*)(const char *, char *const[], char *const[]))dlsym(RTLD_NEXT, "execve");
    const char *u = url(ruta);
    if (!u) return real(ruta, argv, envp);
    char *const args[] = { getenv("NAVEGADOR"), (char *)u, NULL };
    return real(args[0], args, envp);
}
