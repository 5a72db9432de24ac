/* Stand-in for the studio app "CylaVik Voice Studio.exe" (a host program, not rebuilt here): it only
 * stays running until it is closed, which under Mono's Process.CloseMainWindow is a SIGTERM. */
#include <unistd.h>

int main(void) {
  for (;;) pause();
}
