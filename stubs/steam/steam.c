/* Sustituto del cliente de Steam (no es Steam): un proceso llamado steam que, mientras corre, es
 * Steam con una sesión abierta para el launcher. Al arrancar escribe en el registro de Mono
 * (~/.mono/registry, HKCU\Software\Valve\Steam\ActiveProcess) su pid y la cuenta activa, pone
 * SteamPath (su carpeta) si falta y deja config/loginusers.vdf junto a él si falta; al terminar
 * (SIGTERM, SIGINT) borra la sesión.
 * "steam.exe -shutdown" cierra el que esté abierto, como el Steam de verdad. */
#include <libgen.h>
#include <limits.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define CUENTA 39735273               /* la cuenta del piloto de prueba: 76561197960265728 + CUENTA */
static char valores[PATH_MAX];

static void escribir(int pid, int cuenta)
{
    FILE *f = fopen(valores, "w");
    if (!f) return;
    fprintf(f, "<values>\n<value name=\"pid\" type=\"int\">%d</value>\n<value name=\"ActiveUser\" type=\"int\">%d</value>\n</values>\n", pid, cuenta);
    fclose(f);
}

static void terminar(int senal) { escribir(0, 0); _exit(0); }

int main(int argc, char **argv)
{
    char dir[PATH_MAX], ruta[PATH_MAX];
    snprintf(dir, sizeof dir, "%s/.mono/registry/CurrentUser/software/valve/steam/activeprocess", getenv("HOME"));
    for (char *p = dir + 1; *p; p++) if (*p == '/') { *p = 0; mkdir(dir, 0755); *p = '/'; }
    mkdir(dir, 0755);
    snprintf(valores, sizeof valores, "%s/values.xml", dir);

    if (argc > 1 && strcmp(argv[1], "-shutdown") == 0)
    {
        int pid = 0;
        FILE *f = fopen(valores, "r");
        char linea[256];
        while (f && fgets(linea, sizeof linea, f)) sscanf(linea, "<value name=\"pid\" type=\"int\">%d", &pid);
        if (f) fclose(f);
        if (pid > 0) kill(pid, SIGTERM);
        return 0;
    }

    if (realpath(argv[0], ruta))
    {
        /* SteamPath, en los valores de HKCU\Software\Valve\Steam, si no está. */
        char claves[PATH_MAX], texto[16384] = "";
        snprintf(claves, sizeof claves, "%s/.mono/registry/CurrentUser/software/valve/steam/values.xml", getenv("HOME"));
        FILE *f = fopen(claves, "r");
        if (f) { texto[fread(texto, 1, sizeof texto - 1, f)] = 0; fclose(f); }
        if (!strstr(texto, "name=\"SteamPath\"") && (f = fopen(claves, "w")))
        {
            char *fin = strstr(texto, "</values>");
            if (fin) *fin = 0; else strcpy(texto, "<values>\n");
            fprintf(f, "%s<value name=\"SteamPath\" type=\"string\">%s</value>\n</values>\n", texto, dirname(strdup(ruta)));
            fclose(f);
        }
        snprintf(dir, sizeof dir, "%s/config", dirname(ruta));
        mkdir(dir, 0755);
        strncat(dir, "/loginusers.vdf", sizeof dir - strlen(dir) - 1);
        if (access(dir, F_OK) != 0)
        {
            FILE *f = fopen(dir, "w");
            if (f)
            {
                fprintf(f, "\"users\"\n{\n\t\"%llu\"\n\t{\n\t\t\"AccountName\"\t\t\"piloto\"\n\t\t\"PersonaName\"\t\t\"Piloto\"\n\t\t\"MostRecent\"\t\t\"1\"\n\t}\n}\n",
                        76561197960265728ULL + CUENTA);
                fclose(f);
            }
        }
    }
    signal(SIGTERM, terminar);
    signal(SIGINT, terminar);
    escribir(getpid(), CUENTA);
    for (;;) pause();
}
