/* Stand-in for the service's tray program: it only waits until it is killed. */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
