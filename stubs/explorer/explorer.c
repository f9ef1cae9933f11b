/* Stand-in for Windows Explorer's process: it does nothing and runs until it is killed. Built as
   explorer.exe, so that Mono lists it under the name "explorer". */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
