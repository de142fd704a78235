/* Stand-in for the built PC game (the tool set compiles it into every game it builds). It is a
 * native program, as the launcher finds a running game by its executable. Played, it holds the
 * save lock, counts a play in save slot 1 with a caption picture (a JPEG it draws), keeps the
 * options file as the game's own, and runs until it is closed.
 *
 *     sellanix [image.bin] [--romfs DIR] [--user DIR]
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <stdio.h>
#include <jpeglib.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define UID "5a3c9e1f0b7d24680000000000000001"

static volatile sig_atomic_t closing = 0;
static void on_close(int sig) { (void)sig; closing = 1; }

static void make_dirs(const char *path)
{
    char p[4096];
    snprintf(p, sizeof p, "%s", path);
    for (char *s = p + 1; *s; s++)
        if (*s == '/') { *s = 0; mkdir(p, 0755); *s = '/'; }
    mkdir(p, 0755);
}

static int is_dir(const char *path) { struct stat st; return stat(path, &st) == 0 && S_ISDIR(st.st_mode); }

/* The user folder as the launcher finds it: the data home's when it holds saves, else the game
 * folder's when it does, else the data home's. */
static void user_folder(char *out, size_t n)
{
    char data[4096], candidate[4096];
    const char *root = getenv("SELLANIX_TEST_ROOT"), *xdg = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    if (root && *root) snprintf(data, sizeof data, "%s/data", root);
    else if (xdg && xdg[0] == '/') snprintf(data, sizeof data, "%s", xdg);
    else snprintf(data, sizeof data, "%s/.local/share", home ? home : ".");
    snprintf(out, n, "%s/sellanix-online/user", data);
    snprintf(candidate, sizeof candidate, "%s/save", out);
    if (is_dir(candidate)) return;
    if (is_dir("user/save")) { char cwd[4096]; snprintf(out, n, "%s/user", getcwd(cwd, sizeof cwd)); }
}

/* The caption picture: sky over ground, with a sun that moves one step each play. */
static unsigned char *draw_jpeg(long plays, unsigned long *size)
{
    enum { W = 160, H = 90 };
    static unsigned char rgb[W * H * 3];
    for (int y = 0; y < H; y++)
        for (int x = 0; x < W; x++) {
            unsigned char *p = rgb + (y * W + x) * 3;
            int sx = 20 + (int)(plays * 23 % 120), dx = x - sx, dy = y - 25;
            if (dx * dx + dy * dy < 100) { p[0] = 250; p[1] = 210; p[2] = 60; }
            else if (y > 60) { p[0] = 40; p[1] = 120 + y; p[2] = 50; }
            else { p[0] = 60 + y; p[1] = 120 + y; p[2] = 230; }
        }
    struct jpeg_compress_struct c;
    struct jpeg_error_mgr e;
    unsigned char *out = NULL;
    c.err = jpeg_std_error(&e);
    jpeg_create_compress(&c);
    jpeg_mem_dest(&c, &out, size);
    c.image_width = W; c.image_height = H; c.input_components = 3; c.in_color_space = JCS_RGB;
    jpeg_set_defaults(&c);
    jpeg_set_quality(&c, 85, TRUE);
    jpeg_start_compress(&c, TRUE);
    while (c.next_scanline < H) {
        JSAMPROW row = rgb + c.next_scanline * W * 3;
        jpeg_write_scanlines(&c, &row, 1);
    }
    jpeg_finish_compress(&c);
    jpeg_destroy_compress(&c);
    return out;
}

/* Reads the options file and writes it back as the game keeps it: with its version line. */
static void keep_options(void)
{
    char text[65536] = "";
    FILE *f = fopen("sellanix_options.ini", "rb");
    size_t n = f ? fread(text, 1, sizeof text - 1, f) : 0;
    if (f) fclose(f);
    text[n] = 0;
    if (strstr(text, "options_version=")) return;
    f = fopen("sellanix_options.ini", "wb");
    if (!f) return;
    fprintf(f, "options_version=9\n%s", text);
    fclose(f);
}

int bench(const char *user);

int main(int argc, char **argv)
{
    const char *image = "image.bin", *user = NULL;
    for (int i = 1; i < argc; i++) {
        if (!strcmp(argv[i], "--user") && i + 1 < argc) user = argv[++i];
        else if (!strcmp(argv[i], "--romfs") && i + 1 < argc) i++;
        else if (argv[i][0] != '-') image = argv[i];
    }
    if (access(image, R_OK) != 0) { fprintf(stderr, "sellanix: no %s\n", image); return 1; }
    char folder[4096];
    if (user) snprintf(folder, sizeof folder, "%s", user); else user_folder(folder, sizeof folder);
    if (getenv("HOS_BENCHMARK")) return bench(folder);

    signal(SIGTERM, on_close);
    signal(SIGINT, on_close);
    char path[4096], slot[4096];
    make_dirs(folder);
    snprintf(path, sizeof path, "%s/save.lock", folder);
    int lock = open(path, O_RDWR | O_CREAT, 0644);
    if (lock < 0 || flock(lock, LOCK_EX | LOCK_NB) != 0) { fprintf(stderr, "sellanix: the save is in use\n"); return 1; }

    snprintf(slot, sizeof slot, "%s/save/" UID "/slot_00", folder);
    make_dirs(slot);
    snprintf(path, sizeof path, "%s/progress.sav", slot);
    long plays = 0;
    FILE *f = fopen(path, "rb");
    if (f) { if (fscanf(f, "plays=%ld", &plays) != 1) plays = 0; fclose(f); }
    plays++;
    f = fopen(path, "wb");
    if (f) { fprintf(f, "plays=%ld\n", plays); fclose(f); }

    unsigned long size = 0;
    unsigned char *jpeg = draw_jpeg(plays, &size);
    snprintf(path, sizeof path, "%s/caption.sav", slot);
    f = fopen(path, "wb");
    if (f) {
        unsigned char header[64] = "CAPTION";
        memcpy(header + 8, &size, 4);
        fwrite(header, 1, sizeof header, f);
        fwrite(jpeg, 1, size, f);
        fclose(f);
    }
    free(jpeg);
    keep_options();
    printf("sellanix: playing (play %ld)\n", plays);
    fflush(stdout);

    const char *limit = getenv("STANDIN_PLAY_SECONDS");
    time_t end = limit ? time(NULL) + atol(limit) : 0;
    while (!closing && (!end || time(NULL) < end)) usleep(100000);
    flock(lock, LOCK_UN);
    close(lock);
    return 0;
}

/* The benchmark comes with the benchmark step. */
int bench(const char *user) { (void)user; fprintf(stderr, "sellanix: no benchmark in this build\n"); return 2; }
