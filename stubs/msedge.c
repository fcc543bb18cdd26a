/* Stand-in for the browser (built as msedge, the name LoginInput accepts): starts the command it is
 * given as the extension's native-messaging host, sends each line of its standard input to it as one
 * message (a 4-byte native-order length, then the UTF-8 JSON), and prints each reply on a line. At the
 * end of its input it closes the host's standard input, waits for it and exits with its code.
 *   msedge mono Security.exe chrome-extension://bmldkfipnbmfkijlllhoddheljfdaoii/ */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

static int full(int fd, char *data, size_t length) {
  for (ssize_t n; length; data += n, length -= (size_t)n)
    if ((n = read(fd, data, length)) <= 0) return 0;
  return 1;
}

int main(int argc, char **argv) {
  int to_host[2], from_host[2], status;
  if (argc < 2 || pipe(to_host) || pipe(from_host)) return fprintf(stderr, "usage: msedge HOST [ARGUMENTS]\n"), 2;
  pid_t host = fork();
  if (host == 0) {
    dup2(to_host[0], 0), dup2(from_host[1], 1);
    close(to_host[0]), close(to_host[1]), close(from_host[0]), close(from_host[1]);
    execvp(argv[1], argv + 1);
    perror(argv[1]);
    _exit(127);
  }
  close(to_host[0]), close(from_host[1]);
  char *line = NULL;
  size_t capacity = 0;
  for (ssize_t n; (n = getline(&line, &capacity, stdin)) > 0;) {
    uint32_t length = (uint32_t)strcspn(line, "\r\n");
    if (!length) continue;
    if (write(to_host[1], &length, 4) != 4 || write(to_host[1], line, length) != (ssize_t)length) break;
    char *reply;
    if (!full(from_host[0], (char *)&length, 4) || !(reply = malloc(length + 1))) break;
    if (!full(from_host[0], reply, length)) break;
    printf("%.*s\n", (int)length, reply), fflush(stdout), free(reply);
  }
  close(to_host[1]);
  waitpid(host, &status, 0);
  return WIFEXITED(status) ? WEXITSTATUS(status) : 1;
}
