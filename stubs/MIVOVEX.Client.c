/* Stand-in for the cloud print client MIVOVEX.Client: it only stays running, so that the
   library finds its process and reads the SysSet.ini lying beside its executable. */
#include <unistd.h>

int main(void)
{
    for (;;) pause();
}
