/* Stand-in for the Windows functions the program calls from user32, kernel32, wtsapi32 and advapi32,
 * for running it under Mono on Linux/X11, where Security.exe.config maps those DLLs to this library.
 * One console session (0), active until WTSLogoffSession; the input desktop is Default until
 * LockWorkStation; the foreground window belongs to the process that started this one; the token is
 * the uid Mono hands out, its user's SID S-1-5-21-0-0-0-<uid>.
 * The card reader: the text file named by SECURITY_READER, one line an event: "+PATH" plugs a reader
 * in, "-PATH" unplugs it, "PATH DIGITS" swipes a card. Lines already there when a process first asks
 * count for which readers are plugged in; once a window registers for raw input, each new line is
 * delivered to it as WM_INPUT and WM_INPUT_DEVICE_CHANGE, posted through X ClientMessages of type
 * _SWF_PostMessageAtom, which Mono's X11 driver turns into posted window messages. */
#include <X11/Xlib.h>
#include <ctype.h>
#include <pthread.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef int BOOL;
#define FAILED ((uint32_t)-1)

static int logged_off, locked;

uint32_t WTSGetActiveConsoleSessionId(void) { return 0; }
BOOL WTSQuerySessionInformationW(void *server, int session, int info, void **buffer, int *bytes) {
  if (info != 8 /* WTSConnectState */ || session != 0 || !(*buffer = malloc(4))) return 0;
  *(int32_t *)*buffer = logged_off ? 4 /* WTSDisconnected */ : 0 /* WTSActive */;
  *bytes = 4;
  return 1;
}
void WTSFreeMemory(void *buffer) { free(buffer); }
BOOL WTSLogoffSession(void *server, int session, BOOL wait) { return session == 0 ? logged_off = 1 : 0; }
BOOL LockWorkStation(void) { return locked = 1; }
void *OpenInputDesktop(uint32_t flags, BOOL inherit, uint32_t access) { return (void *)1; }
BOOL CloseDesktop(void *desktop) { return desktop != NULL; }

static BOOL wide(WCHAR *out, size_t chars, const char *text) {
  size_t n = strlen(text);
  if (!out || n + 1 > chars) return 0;
  for (size_t i = 0; i <= n; i++) out[i] = (unsigned char)text[i];
  return 1;
}
BOOL GetUserObjectInformationW(void *handle, int index, WCHAR *value, int length, int *needed) {
  const char *name = locked ? "Winlogon" : "Default";
  *needed = (int)(strlen(name) + 1) * 2;
  return index == 2 /* UOI_NAME */ && length > 0 && wide(value, (size_t)length / 2, name);
}

/* The foreground window's handle is the parent process id, which owns it. */
void *GetForegroundWindow(void) { return (void *)(intptr_t)getppid(); }
uint32_t GetWindowThreadProcessId(void *window, uint32_t *process) {
  if (process) *process = (uint32_t)(intptr_t)window;
  return window ? (uint32_t)(intptr_t)window : 0;
}
/* A KLID such as 00000409 gives the HKL with its language in both words. */
void *LoadKeyboardLayoutW(const WCHAR *klid, uint32_t flags) {
  char text[9];
  int i;
  for (i = 0; i < 8 && klid[i] && isxdigit(klid[i]); i++) text[i] = (char)klid[i];
  if (i != 8 || klid[8]) return NULL;
  text[8] = 0;
  uintptr_t language = strtoul(text, NULL, 16) & 0xFFFF;
  return language ? (void *)(language << 16 | language) : NULL;
}
BOOL PostMessageW(void *window, uint32_t message, uintptr_t wparam, intptr_t lparam) { return window == GetForegroundWindow(); }

/* TOKEN_USER: a SID_AND_ATTRIBUTES (pointer, attributes) followed by the SID it points at. */
BOOL GetTokenInformation(void *token, int info, void *buffer, int length, int *needed) {
  uint32_t sub[5] = {21, 0, 0, 0, (uint32_t)(uintptr_t)token};
  size_t header = 2 * sizeof(void *);
  *needed = (int)(header + 8 + sizeof sub);
  if (info != 1 /* TokenUser */ || !buffer || length < *needed) return 0;
  uint8_t *sid = (uint8_t *)buffer + header;
  memset(buffer, 0, (size_t)*needed);
  *(void **)buffer = sid;
  sid[0] = 1, sid[1] = 5, sid[7] = 5; /* revision, sub-authorities, NT authority */
  memcpy(sid + 8, sub, sizeof sub);
  return 1;
}
BOOL LookupAccountSidW(const WCHAR *system, const uint8_t *sid, WCHAR *name, uint32_t *name_length, WCHAR *domain,
                       uint32_t *domain_length, int *use) {
  static const uint8_t local[] = {1, 5, 0, 0, 0, 0, 0, 5, 21, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0};
  uint32_t uid;
  char host[256] = "";
  if (system || memcmp(sid, local, sizeof local)) return 0;
  memcpy(&uid, sid + sizeof local, 4);
  struct passwd *user = getpwuid(uid);
  if (!user || gethostname(host, sizeof host - 1)) return 0;
  if (!wide(name, *name_length, user->pw_name) || !wide(domain, *domain_length, host)) return 0;
  *name_length = (uint32_t)strlen(user->pw_name), *domain_length = (uint32_t)strlen(host), *use = 1 /* SidTypeUser */;
  return 1;
}

/* Readers: a handle is a device's index + 1; a WM_INPUT handle is the key event's sequence number. */
static struct { char path[512]; int plugged; } devices[64];
static int device_count;
static struct { uintptr_t device; uint16_t flags, key; } events[256];
static uintptr_t event_sequence;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static long offset;
static Display *display;
static Atom post_atom;
static Window target;
static int following;
static volatile int stopping;
static pthread_t follower;
static int (*previous_handler)(Display *, XErrorEvent *);

static int on_error(Display *d, XErrorEvent *e) { return d == display ? 0 : previous_handler ? previous_handler(d, e) : 0; }
static void post(uint32_t message, uintptr_t wparam, uintptr_t lparam) {
  XEvent event = {0};
  event.xclient.type = ClientMessage, event.xclient.window = target, event.xclient.message_type = post_atom;
  event.xclient.format = 32;
  event.xclient.data.l[0] = (long)target, event.xclient.data.l[1] = message;
  event.xclient.data.l[2] = (long)wparam, event.xclient.data.l[3] = (long)lparam;
  XSendEvent(display, target, False, NoEventMask, &event);
  XFlush(display);
}
static int find(const char *path, int add) {
  for (int i = 0; i < device_count; i++)
    if (!strcmp(devices[i].path, path)) return i;
  if (!add || device_count == 64) return -1;
  snprintf(devices[device_count].path, sizeof devices[0].path, "%s", path);
  return device_count++;
}
static void key(int device, uint16_t key, int released) {
  uintptr_t sequence = ++event_sequence;
  events[sequence % 256].device = (uintptr_t)device + 1, events[sequence % 256].key = key;
  events[sequence % 256].flags = released ? 1 /* RI_KEY_BREAK */ : 0;
  post(0xFF /* WM_INPUT */, 0, sequence);
  usleep(2000);
}
/* Reads the lines added since the last call; only a following process delivers them. */
static void read_new_lines(int deliver) {
  const char *file = getenv("SECURITY_READER");
  char line[512];
  FILE *stream = file ? fopen(file, "r") : NULL;
  if (!stream) return;
  fseek(stream, offset, SEEK_SET);
  while (fgets(line, sizeof line, stream) && strchr(line, '\n')) {
    offset = ftell(stream);
    line[strcspn(line, "\r\n")] = 0;
    char *digits = strchr(line, ' ');
    if (digits) *digits++ = 0;
    pthread_mutex_lock(&lock);
    int device = find(line[0] == '+' || line[0] == '-' ? line + 1 : line, line[0] == '+');
    int changed = device >= 0 && line[0] && strchr("+-", line[0]) && devices[device].plugged != (line[0] == '+');
    if (changed) devices[device].plugged = line[0] == '+';
    int swipe = device >= 0 && digits && devices[device].plugged;
    pthread_mutex_unlock(&lock);
    if (!deliver) continue;
    if (changed) post(0xFE /* WM_INPUT_DEVICE_CHANGE */, line[0] == '+' ? 1 : 2, (uintptr_t)device + 1);
    if (swipe) {
      for (char *c = digits; *c; c++) key(device, (uint16_t)toupper((unsigned char)*c), 0), key(device, (uint16_t)toupper((unsigned char)*c), 1);
      key(device, 13, 0), key(device, 13, 1);
    }
  }
  fclose(stream);
}
static void *follow(void *unused) {
  while (!stopping) read_new_lines(1), usleep(20000);
  return NULL;
}
/* The follower stops before the process exits or the library is unloaded, not in the middle of them. */
__attribute__((destructor)) static void stop(void) {
  if (following) stopping = 1, pthread_join(follower, NULL);
}
static void catch_up(void) {
  if (!following) read_new_lines(0);
}

typedef struct { uint16_t page, usage; uint32_t flags; void *target; } Registration;
BOOL RegisterRawInputDevices(const Registration *list, uint32_t count, uint32_t size) {
  if (!count || size != sizeof(Registration) || !list[0].target) return 0;
  if (!display) {
    if (!(display = XOpenDisplay(NULL))) return 0;
    post_atom = XInternAtom(display, "_SWF_PostMessageAtom", False);
    previous_handler = XSetErrorHandler(on_error);
  }
  catch_up();
  target = (Window)list[0].target;
  if (!following && !pthread_create(&follower, NULL, follow, NULL)) following = 1;
  return following;
}
typedef struct { void *handle; uint32_t type; } Device;
uint32_t GetRawInputDeviceList(Device *list, uint32_t *count, uint32_t size) {
  if (size != sizeof(Device)) return FAILED;
  catch_up();
  pthread_mutex_lock(&lock);
  uint32_t plugged = 0;
  for (int i = 0; i < device_count; i++) plugged += devices[i].plugged;
  uint32_t result = !list ? 0 : *count < plugged ? FAILED : plugged;
  if (list && result != FAILED)
    for (int i = 0, n = 0; i < device_count; i++)
      if (devices[i].plugged) list[n].handle = (void *)(intptr_t)(i + 1), list[n++].type = 1 /* RIM_TYPEKEYBOARD */;
  *count = plugged;
  pthread_mutex_unlock(&lock);
  return result;
}
uint32_t GetRawInputDeviceInfoW(void *handle, uint32_t command, WCHAR *data, uint32_t *count) {
  intptr_t device = (intptr_t)handle - 1;
  uint32_t result = FAILED;
  catch_up();
  pthread_mutex_lock(&lock);
  if (command == 0x20000007 /* RIDI_DEVICENAME */ && device >= 0 && device < device_count && devices[device].plugged) {
    uint32_t length = (uint32_t)strlen(devices[device].path) + 1;
    result = !data ? 0 : wide(data, *count, devices[device].path) ? length : FAILED;
    *count = length;
  }
  pthread_mutex_unlock(&lock);
  return result;
}
/* RAWINPUT: a RAWINPUTHEADER (type, size, device, wParam), then RAWKEYBOARD (make code, flags,
 * reserved, virtual key, message, extra). */
uint32_t GetRawInputData(void *handle, uint32_t command, void *buffer, uint32_t *size, uint32_t header) {
  uintptr_t sequence = (uintptr_t)handle;
  uint32_t needed = header + 16;
  if (command != 0x10000003 /* RID_INPUT */ || header != 8 + 2 * sizeof(void *) || !sequence || sequence > event_sequence ||
      event_sequence - sequence >= 256)
    return FAILED;
  if (!buffer) return *size = needed, 0;
  if (*size < needed) return FAILED;
  uint8_t *raw = buffer;
  memset(raw, 0, needed);
  *(uint32_t *)raw = 1, *(uint32_t *)(raw + 4) = needed;
  *(uintptr_t *)(raw + 8) = events[sequence % 256].device;
  *(uint16_t *)(raw + header + 2) = events[sequence % 256].flags;
  *(uint16_t *)(raw + header + 6) = events[sequence % 256].key;
  *(uint32_t *)(raw + header + 8) = events[sequence % 256].flags ? 0x101 /* WM_KEYUP */ : 0x100 /* WM_KEYDOWN */;
  return needed;
}
