/* Stand-in for the game client (metin2client.exe) and the settings program (config.exe), which
   are not part of this project. It appends its name and arguments to stand-in.log in its working
   folder, then waits until it is ended.
   Build: cc -o GAME/metin2client.exe stubs/client.c && cc -o GAME/config.exe stubs/client.c */
#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    FILE *log = fopen("stand-in.log", "a");
    if (log)
    {
        for (int i = 0; i < argc; i++)
            fprintf(log, i ? " %s" : "%s", argv[i]);
        fputc('\n', log);
        fclose(log);
    }
    pause();
    return 0;
}
