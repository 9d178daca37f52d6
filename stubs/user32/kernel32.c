/* Stands in for Windows' kernel32.dll (STANDINS.md section 5): ExitProcess ends the process with the exit code. */
#include <stdint.h>
#include <stdlib.h>

void ExitProcess(uint32_t code) { exit((int)code); }
