/* Stand-in for the built PC game (the tool set compiles it into every game it builds). It is a
 * native program, as the launcher finds a running game by its executable. Played, it holds the
 * save lock, counts a play in save slot 1 with a caption picture (a JPEG it draws), keeps the
 * options file as the game's own, and runs until it is closed. With HOS_BENCHMARK set it plays
 * its benchmark instead: four places, with frame times computed from the options file and the
 * save, written to the results file that variable names.
 *
 *     sellanix [image.bin] [--romfs DIR] [--user DIR]
 */
#define _GNU_SOURCE
#include <errno.h>
#include <math.h>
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

/* One value of the options file, or the fallback where it has none. */
static int option(const char *key, int fallback)
{
    char line[512];
    size_t n = strlen(key);
    int v = fallback;
    FILE *f = fopen("sellanix_options.ini", "rb");
    while (f && fgets(line, sizeof line, f))
        if (!strncmp(line, key, n) && line[n] == '=') v = atoi(line + n + 1);
    if (f) fclose(f);
    return v;
}

static int cmp_desc(const void *a, const void *b)
{
    double x = *(const double *)a, y = *(const double *)b;
    return x < y ? 1 : x > y ? -1 : 0;
}

/* A place's frame times around its frame rate, with a hitch every 40 frames; its average, 1% and
 * 0.1% lows as the frames give them. */
enum { FRAMES = 200 };
static void measure(double fps, int seed, double *times, double *avg, double *low1, double *low01)
{
    double sum = 0, sorted[FRAMES];
    for (int k = 0; k < FRAMES; k++) {
        times[k] = 1000.0 / fps * (1 + 0.08 * sin(k * 0.7 + seed)) * (k % 40 == 39 ? 1.7 : 1);
        sum += times[k];
        sorted[k] = times[k];
    }
    qsort(sorted, FRAMES, sizeof sorted[0], cmp_desc);
    *avg = 1000.0 * FRAMES / sum;
    *low1 = 1000.0 * 2 / (sorted[0] + sorted[1]);
    *low01 = 1000.0 / sorted[0];
}

static void write_times(FILE *f, const double *t)
{
    fputc('[', f);
    for (int k = 0; k < FRAMES; k++) fprintf(f, "%s%.2f", k ? "," : "", t[k]);
    fputc(']', f);
}

static const char *results;
static void stopped(int sig)
{
    (void)sig;
    char tmp[4096];
    snprintf(tmp, sizeof tmp, "%s.tmp", results);
    FILE *f = fopen(tmp, "wb");
    if (f) { fputs("{\"scenes\":[],\"stopped\":true,\"error\":null}\n", f); fclose(f); rename(tmp, results); }
    _exit(0);
}

/* The benchmark: each place's frame rate from a base of its own and the save's play count, scaled
 * by the render resolution (an upscaler draws fewer pixels) and held under the frame rate cap. */
int bench(const char *user)
{
    static const char *places[] = {"Hyrule Field", "Castle Town Market", "Kokiri Forest", "Lake Hylia"};
    static const double bases[] = {92, 61, 118, 77};
    static const double scales[] = {1.1, 1.0, 1.0, 1.0 / 0.67, 1.0 / 0.62, 1.0 / 0.58, 2.0, 3.0};
    static const double caps[] = {60, 90, 120, 144, 165, 1e9};
    results = getenv("HOS_BENCHMARK");
    signal(SIGTERM, stopped);
    signal(SIGINT, stopped);

    char path[4096], tmp[4096];
    long plays = -1;
    for (int s = 0; s < 6 && plays < 0; s++) {
        snprintf(path, sizeof path, "%s/save/" UID "/slot_%02d/progress.sav", user, s);
        FILE *f = fopen(path, "rb");
        if (f) { if (fscanf(f, "plays=%ld", &plays) != 1) plays = 0; fclose(f); }
    }
    snprintf(tmp, sizeof tmp, "%s.tmp", results);
    FILE *out = fopen(tmp, "wb");
    if (!out) return 1;
    if (plays < 0) {
        fputs("{\"scenes\":[],\"stopped\":false,\"error\":\"There is no save to start from.\"}\n", out);
        fclose(out);
        rename(tmp, results);
        return 0;
    }
    int dlss = option("dlss", 0), res = option("resolution", 1), cap = option("frame_rate_cap", 0);
    int upscaled = dlss == 1 || dlss == 3 || dlss == 4;
    double scale = upscaled && res >= 0 && res < 8 ? scales[res] : res == 0 ? scales[0] : 1.0;
    double limit = caps[cap < 0 || cap > 5 ? 0 : cap];
    int helpers = getenv("HOS_BENCH_HELPERS") != NULL, threads = option("replay_helper_threads", 8);
    if (threads < 1 || threads > 7) threads = 4;
    const char *wait = getenv("STANDIN_BENCH_MS");
    long ms = wait ? atol(wait) : 200;

    fprintf(out, "{\"gpu\":\"Stand-in graphics\",\"stopped\":false,\"error\":null,\"skipped\":[],");
    if (helpers) fprintf(out, "\"helper_test\":{\"threads\":%d},", threads);
    fprintf(out, "\"scenes\":[");
    for (int i = 0; i < 4; i++) {
        printf("bench: %s %d of 4\n", places[i], i + 1);
        fflush(stdout);
        usleep(ms * 1000);
        double fps = (bases[i] + plays % 5) * scale, times[FRAMES], avg, low1, low01;
        if (fps > limit) fps = limit;
        measure(fps, i, times, &avg, &low1, &low01);
        fprintf(out, "%s{\"name\":\"%s\",\"avg\":%.1f,\"low1\":%.1f,\"low01\":%.1f,\"frametimes_ms\":", i ? "," : "", places[i], avg, low1, low01);
        write_times(out, times);
        if (helpers) {
            /* The helper threads lift every place but the market, where they get in each other's way. */
            double on = fps * (i == 1 ? 0.95 : 1 + 0.015 * threads), t2[FRAMES], a2, l2, l3;
            if (on > limit) on = limit;
            measure(on, i + 10, t2, &a2, &l2, &l3);
            fprintf(out, ",\"helpers\":{\"first\":\"%s\",\"off\":{\"avg\":%.1f,\"low1\":%.1f,\"frametimes_ms\":", i % 2 ? "on" : "off", avg, low1);
            write_times(out, times);
            fprintf(out, "},\"on\":{\"avg\":%.1f,\"low1\":%.1f,\"frametimes_ms\":", a2, l2);
            write_times(out, t2);
            fputs("}}", out);
        }
        fputc('}', out);
    }
    fputs("]}\n", out);
    fclose(out);
    rename(tmp, results);
    printf("bench: done\n");
    return 0;
}
