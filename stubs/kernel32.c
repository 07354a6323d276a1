/* Stand-in for Windows' kernel32 SetConsoleTitle, which Helpers.SetConsoleTitle calls first thing
 * in Program.Main. Mono sends kernel32.dll to the runtime itself (__Internal); preloaded with
 * LD_PRELOAD (see stubs/start), this library supplies the function there. It sets the terminal's
 * title with the xterm sequence ESC ] 0 ; title BEL on stderr and returns nonzero, as on success. */
#include <stdio.h>

int SetConsoleTitle(const char *title)
{
    fprintf(stderr, "\033]0;%s\007", title);
    fflush(stderr);
    return 1;
}
