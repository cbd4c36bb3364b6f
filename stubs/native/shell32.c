/*
 * Stand-in for the shell's "open" verb (shell32.dll ShellExecute), with which MyE911 opens a
 * page in the browser. Mono finds it as libshell32.so on LD_LIBRARY_PATH. There is no browser to
 * start: the URL is written where the user can read it, a line appended to the file that
 * SHELL_OPEN_FILE names, else standard output. Answers success, a value over 32.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

intptr_t ShellExecute(void *parent, const char *operation, const char *file, const char *parameters,
                      const char *directory, int show) {
    const char *path = getenv("SHELL_OPEN_FILE");
    FILE *out = path && *path ? fopen(path, "a") : stdout;
    (void)parent, (void)parameters, (void)directory, (void)show;
    if (!out) return 2; /* ERROR_FILE_NOT_FOUND */
    fprintf(out, "%s %s\n", operation ? operation : "open", file);
    if (out != stdout) fclose(out);
    else fflush(out);
    return 42;
}
