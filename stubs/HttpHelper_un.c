/*
 * Stand-in for the maker's native HttpHelper_un.dll, which can't be had here.
 * Download(url, file) fetches url into file through libcurl; Unzip(zip, dir) extracts zip into dir
 * through libzip. Both return 0 on success and nonzero on failure (an HTTP error counts).
 * Paths arrive with '\' as separator: it is read as '/'. Built as an ELF shared object named HttpHelper_un.dll.
 */
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <curl/curl.h>
#include <zip.h>

static void to_unix(char *dst, const char *src, size_t size)
{
    snprintf(dst, size, "%s", src);
    for (char *p = dst; *p; p++)
        if (*p == '\\') *p = '/';
}

/* Creates every folder on the way to path's last '/'. */
static void make_parents(char *path)
{
    for (char *p = path + 1; *p; p++)
        if (*p == '/') { *p = '\0'; mkdir(path, 0755); *p = '/'; }
}

int Download(const char *url, const char *file)
{
    char path[4096];
    to_unix(path, file, sizeof path);
    FILE *out = fopen(path, "wb");
    if (!out) return -1;
    CURL *curl = curl_easy_init();
    curl_easy_setopt(curl, CURLOPT_URL, url);
    curl_easy_setopt(curl, CURLOPT_WRITEDATA, out);
    curl_easy_setopt(curl, CURLOPT_FOLLOWLOCATION, 1L);
    curl_easy_setopt(curl, CURLOPT_FAILONERROR, 1L);
    CURLcode rc = curl_easy_perform(curl);
    curl_easy_cleanup(curl);
    fclose(out);
    if (rc != CURLE_OK) remove(path);
    return rc;
}

int Unzip(const char *zipfile, const char *dir)
{
    char zpath[4096], path[4096], buf[8192];
    int err = 0;
    to_unix(zpath, zipfile, sizeof zpath);
    zip_t *zip = zip_open(zpath, ZIP_RDONLY, &err);
    if (!zip) return err ? err : -1;
    zip_int64_t n = zip_get_num_entries(zip, 0);
    for (zip_int64_t i = 0; i < n && err == 0; i++) {
        const char *name = zip_get_name(zip, i, 0);
        char joined[4096];
        snprintf(joined, sizeof joined, "%s/%s", dir, name);
        to_unix(path, joined, sizeof path);
        make_parents(path);
        if (name[strlen(name) - 1] == '/') continue;
        zip_file_t *in = zip_fopen_index(zip, i, 0);
        FILE *out = in ? fopen(path, "wb") : NULL;
        if (!out) err = -1;
        zip_int64_t got;
        while (out && (got = zip_fread(in, buf, sizeof buf)) > 0)
            if (fwrite(buf, 1, got, out) != (size_t)got) err = -1;
        if (out && got < 0) err = -1;
        if (out) fclose(out);
        if (in) zip_fclose(in);
    }
    zip_close(zip);
    return err;
}
