/* Stand-in for Windows' user32.dll (RegisterHotKey, UnregisterHotKey, DestroyIcon, GetKeyState)
 * so the program runs under Mono on Linux. Hotkeys are kept in one table shared by every process
 * of the machine (a file under /tmp): a combination that another registration holds is refused,
 * as Windows does. No key is ever delivered; WM_HOTKEY is sent to the window by whoever tests it. */
#include <stdio.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>
#include <fcntl.h>
#include <sys/file.h>
#include <signal.h>

#define MAX 256
typedef struct { int pid; intptr_t hwnd; int id; unsigned combo; } Entry;

static const char *table(void) { return "/tmp/user32-hotkeys"; }

/* Reads the table under an exclusive lock, dropping entries of processes that are gone. */
static int load(int fd, Entry *e)
{
    int n = (int)(pread(fd, e, sizeof(Entry) * MAX, 0) / sizeof(Entry)), k = 0;
    for (int i = 0; i < n; i++)
        if (kill(e[i].pid, 0) == 0 || e[i].pid == getpid()) e[k++] = e[i];
    return k;
}

static void save(int fd, Entry *e, int n)
{
    if (ftruncate(fd, 0) == 0 && n > 0 && pwrite(fd, e, sizeof(Entry) * n, 0) < 0) perror("user32");
}

static int change(intptr_t hwnd, int id, unsigned combo, int add)
{
    Entry e[MAX];
    int fd = open(table(), O_RDWR | O_CREAT, 0666), ok = 0;
    if (fd < 0) return 0;
    flock(fd, LOCK_EX);
    int n = load(fd, e), found = -1;
    for (int i = 0; i < n; i++) {
        if (e[i].pid == getpid() && e[i].hwnd == hwnd && e[i].id == id) found = i;
        else if (add && e[i].combo == combo) goto done;   /* held by another registration */
    }
    if (add) {
        if (found >= 0) goto done;                        /* Windows refuses a second use of the id */
        if (n < MAX) { e[n].pid = getpid(); e[n].hwnd = hwnd; e[n].id = id; e[n].combo = combo; n++; ok = 1; }
    } else if (found >= 0) { e[found] = e[--n]; ok = 1; }
    save(fd, e, n);
done:
    flock(fd, LOCK_UN);
    close(fd);
    return ok;
}

int RegisterHotKey(intptr_t hwnd, int id, unsigned mods, unsigned vk) { return change(hwnd, id, (mods & 0xF) << 16 | vk, 1); }
int UnregisterHotKey(intptr_t hwnd, int id) { return change(hwnd, id, 0, 0); }
int DestroyIcon(intptr_t h) { (void)h; return 1; }
short GetKeyState(int vk) { (void)vk; return 0; }   /* no Win key on this keyboard */
