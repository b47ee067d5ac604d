/* Stand-in for the desktop application "Paranoia Guard" (a host that is not rebuilt): it only
   starts the recovery app laid out under it, at resources/app.asar.unpacked/assets/native/, with
   "--embedded" or with the arguments it is given, passes stdin and stdout through (inherited),
   and exits with the app's exit code. */
#include <libgen.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

int main(int argc, char **argv) {
  char self[4096], native[4300], app[4400];
  ssize_t n = readlink("/proc/self/exe", self, sizeof self - 1);
  if (n <= 0) return 2;
  self[n] = 0;
  snprintf(native, sizeof native, "%s/resources/app.asar.unpacked/assets/native", dirname(self));
  snprintf(app, sizeof app, "%s/dorretix-network-recovery.exe", native);
  char **command = calloc(argc + 3, sizeof *command);
  command[0] = "mono";
  command[1] = app;
  command[2] = "--embedded";
  for (int i = 1; i < argc; i++) command[i + 1] = argv[i];
  pid_t child = fork();
  if (child < 0) return 2;
  if (child == 0) {
    if (chdir(native) != 0) _exit(2);
    execvp("mono", command);
    perror("mono");
    _exit(127);
  }
  int status;
  if (waitpid(child, &status, 0) < 0) return 2;
  return WIFEXITED(status) ? WEXITSTATUS(status) : 1;
}
