/* Stand-in for the Windows console call of kernel32.dll that Main makes first (Mono maps it here
   through App.config). There is no Windows console on these machines: every handle is invalid. */
#include <stdint.h>

intptr_t GetStdHandle(int AStdHandle)
{
    return -1;
}
