/* Sustituto de las llamadas de Windows que declara SteamListo (kernel32 y advapi32), para una
 * máquina sin UAC: ningún token está elevado, y OpenProcess de un pid que no existe falla.
 * Fuera de Windows, el app.config de MeldeRia manda kernel32.dll y advapi32.dll aquí (dllmap). */
#include <errno.h>
#include <signal.h>
#include <stdint.h>

/* El seudo-handle del proceso actual, como en Windows. */
void *GetCurrentProcess(void) { return (void *)(intptr_t)-1; }

/* El handle de un proceso es su pid; el de uno que no existe, 0. */
void *OpenProcess(int acceso, int heredar, int pid)
{
    return pid > 0 && (kill(pid, 0) == 0 || errno == EPERM) ? (void *)(intptr_t)pid : 0;
}

int CloseHandle(void *handle) { return 1; }

int OpenProcessToken(void *proceso, int acceso, void **token)
{
    *token = proceso;
    return proceso != 0;
}

/* TokenElevation: un DWORD, 0 = sin elevar. */
int GetTokenInformation(void *token, int clase, int *info, int largo, int *devuelto)
{
    *info = 0;
    *devuelto = sizeof(int);
    return 1;
}
