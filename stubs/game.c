/* Stand-in for the game (a Godot export, ObroVel.exe): a native program that stays running
 * until it is ended, so that the launcher can see "game is running". */
#include <stdio.h>
#include <unistd.h>

int main(void)
{
    printf("ObroVel stand-in game running (pid %d); end it to close the game.\n", (int)getpid());
    fflush(stdout);
    for (;;)
        pause();
}
