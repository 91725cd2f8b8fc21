/* Sustituto del juego (no es Assetto Corsa): un proceso llamado acs que no hace nada hasta que lo
 * cierran. Va como acs.exe en la carpeta del juego de prueba, y el launcher lo ve abierto. */
#include <unistd.h>

int main(void)
{
    for (;;) pause();
}
