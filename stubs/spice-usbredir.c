/*
 * Stand-in for the native SPICE USB redirection library (libspice-usbredir), built for Linux so
 * that the managed client runs under Mono. It is not the real library: it opens no network
 * connection and touches no USB hardware.
 *
 * - A session is "connected" to the spice://HOST:PORT that a URI or a virt-viewer file names; it
 *   comes up on the first spice_usbredir_iterate after the connect, like a handshake.
 * - The local USB devices are read from the text file that SPICE_USBREDIR_DEVICES names, one a
 *   line: "ID VID:PID DESCRIPTION", ids in hexadecimal. The file is read again whenever it
 *   changes, so editing it plugs or unplugs devices.
 * - SPICE_USBREDIR_CHANNELS sets how many devices may be redirected at once (default 4).
 * - While SPICE_USBREDIR_DROP is set, a session drops at the next spice_usbredir_iterate.
 *
 * Only the functions that the client calls are exported, with the struct layouts of
 * NativeMethods.cs.
 */
#include <glib.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct {
    char *id;
    guint16 vendor_id;
    guint16 product_id;
    char *description;
    int is_connected;
} SpiceUsbredirDeviceInfo;

typedef struct {
    int spice_connected;
    char *spice_url;
    int usb_total_devices;
    int usb_connected_devices;
    int usb_max_channels;
    int usb_available_channels;
    GList *devices;
} SpiceUsbredirStatus;

typedef struct {
    char *url;              /* NULL while not connected */
    gboolean session_up;    /* set by the first iterate after a connect */
    gboolean changed;       /* something for the next iterate to report */
    int channels;
    GList *devices;         /* SpiceUsbredirDeviceInfo, in file order */
    struct stat file_stat;  /* of the devices file when last read */
} SpiceUsbredir;

#define STUB_ERROR (g_quark_from_static_string("spice-usbredir-stub"))

static void device_free(gpointer data)
{
    SpiceUsbredirDeviceInfo *device = data;
    g_free(device->id);
    g_free(device->description);
    g_free(device);
}

static SpiceUsbredirDeviceInfo *find_device(GList *devices, const char *id)
{
    for (GList *l = devices; l != NULL; l = l->next) {
        SpiceUsbredirDeviceInfo *device = l->data;
        if (g_strcmp0(device->id, id) == 0)
            return device;
    }
    return NULL;
}

static int connected_count(SpiceUsbredir *u)
{
    int count = 0;
    for (GList *l = u->devices; l != NULL; l = l->next)
        count += ((SpiceUsbredirDeviceInfo *)l->data)->is_connected != 0;
    return count;
}

/* Reads the devices file again when it changed; a device still listed keeps its redirection. */
static void reload_devices(SpiceUsbredir *u)
{
    const char *path = g_getenv("SPICE_USBREDIR_DEVICES");
    struct stat st;
    if (path == NULL || stat(path, &st) != 0)
        memset(&st, 0, sizeof st);
    if (st.st_ino == u->file_stat.st_ino && st.st_size == u->file_stat.st_size
        && st.st_mtim.tv_sec == u->file_stat.st_mtim.tv_sec
        && st.st_mtim.tv_nsec == u->file_stat.st_mtim.tv_nsec)
        return;
    u->file_stat = st;

    char *content = NULL;
    GList *devices = NULL;
    if (path != NULL && g_file_get_contents(path, &content, NULL, NULL)) {
        char **lines = g_strsplit(content, "\n", -1);
        for (char **line = lines; *line != NULL; line++) {
            char id[128];
            unsigned int vendor_id, product_id;
            int description_start = 0;
            if (sscanf(*line, " %127s %x:%x %n", id, &vendor_id, &product_id, &description_start) < 3)
                continue;
            SpiceUsbredirDeviceInfo *device = g_new0(SpiceUsbredirDeviceInfo, 1);
            SpiceUsbredirDeviceInfo *old = find_device(u->devices, id);
            device->id = g_strdup(id);
            device->vendor_id = (guint16)vendor_id;
            device->product_id = (guint16)product_id;
            device->description = g_strstrip(g_strdup(*line + description_start));
            device->is_connected = old != NULL && old->is_connected;
            devices = g_list_append(devices, device);
        }
        g_strfreev(lines);
        g_free(content);
    }
    g_list_free_full(u->devices, device_free);
    u->devices = devices;
    u->changed = TRUE;
}

static SpiceUsbredir *usbredir_new(void)
{
    SpiceUsbredir *u = g_new0(SpiceUsbredir, 1);
    const char *channels = g_getenv("SPICE_USBREDIR_CHANNELS");
    u->channels = channels != NULL ? atoi(channels) : 4;
    reload_devices(u);
    return u;
}

SpiceUsbredir *spice_usbredir_new(void) { return usbredir_new(); }

SpiceUsbredir *spice_usbredir_new_isolated(void) { return usbredir_new(); }

void spice_usbredir_disconnect(SpiceUsbredir *u)
{
    g_clear_pointer(&u->url, g_free);
    u->session_up = FALSE;
    for (GList *l = u->devices; l != NULL; l = l->next)
        ((SpiceUsbredirDeviceInfo *)l->data)->is_connected = 0;
}

void spice_usbredir_free(SpiceUsbredir *u)
{
    spice_usbredir_disconnect(u);
    g_list_free_full(u->devices, device_free);
    g_free(u);
}

static int start_session(SpiceUsbredir *u, const char *host, int port)
{
    spice_usbredir_disconnect(u);
    u->url = g_strdup_printf("spice://%s:%d", host, port);
    return 1;
}

int spice_usbredir_connect_uri(SpiceUsbredir *u, const char *uri, GError **error)
{
    GUri *parsed = g_uri_parse(uri, G_URI_FLAGS_NONE, NULL);
    int ok = parsed != NULL && g_strcmp0(g_uri_get_scheme(parsed), "spice") == 0
        && g_uri_get_host(parsed) != NULL && *g_uri_get_host(parsed) != '\0' && g_uri_get_port(parsed) > 0;
    if (ok)
        start_session(u, g_uri_get_host(parsed), g_uri_get_port(parsed));
    else
        g_set_error(error, STUB_ERROR, 1, "Invalid SPICE URI '%s': expected spice://HOST:PORT", uri);
    g_clear_pointer(&parsed, g_uri_unref);
    return ok;
}

/* Takes the [virt-viewer] section of a virt-viewer file, if it loaded: type=spice, host, port. */
static int connect_key_file(SpiceUsbredir *u, GKeyFile *file, gboolean loaded, GError **error)
{
    char *type = loaded ? g_key_file_get_string(file, "virt-viewer", "type", error) : NULL;
    char *host = type != NULL ? g_key_file_get_string(file, "virt-viewer", "host", error) : NULL;
    int port = host != NULL ? g_key_file_get_integer(file, "virt-viewer", "port", error) : 0;
    int ok = 0;
    if (host != NULL && (error == NULL || *error == NULL)) {
        if (g_strcmp0(type, "spice") != 0)
            g_set_error(error, STUB_ERROR, 2, "Unsupported virt-viewer type '%s': expected spice", type);
        else if (*host == '\0' || port <= 0)
            g_set_error(error, STUB_ERROR, 3, "The virt-viewer file names no host or port");
        else
            ok = start_session(u, host, port);
    }
    g_free(type);
    g_free(host);
    g_key_file_free(file);
    return ok;
}

int spice_usbredir_connect_file(SpiceUsbredir *u, const char *path, GError **error)
{
    GKeyFile *file = g_key_file_new();
    return connect_key_file(u, file, g_key_file_load_from_file(file, path, G_KEY_FILE_NONE, error), error);
}

int spice_usbredir_connect_vv_content(SpiceUsbredir *u, const char *content, GError **error)
{
    GKeyFile *file = g_key_file_new();
    return connect_key_file(u, file, g_key_file_load_from_data(file, content, (gsize)-1, G_KEY_FILE_NONE, error), error);
}

int spice_usbredir_is_connected(SpiceUsbredir *u) { return u->session_up; }

int spice_usbredir_iterate(SpiceUsbredir *u, int may_block)
{
    (void)may_block;
    reload_devices(u);
    /* While SPICE_USBREDIR_DROP is set, the server drops the session, as one that went away. */
    if (u->url != NULL && g_getenv("SPICE_USBREDIR_DROP") != NULL) {
        spice_usbredir_disconnect(u);
        u->changed = TRUE;
    }
    /* The first iterate after a connect completes the handshake. */
    int dispatched = u->changed || (u->url != NULL && !u->session_up);
    u->session_up = u->url != NULL;
    u->changed = FALSE;
    return dispatched;
}

SpiceUsbredirStatus *spice_usbredir_get_status(SpiceUsbredir *u)
{
    SpiceUsbredirStatus *status = g_new0(SpiceUsbredirStatus, 1);
    status->spice_connected = u->session_up;
    status->spice_url = g_strdup(u->url != NULL ? u->url : "");
    status->usb_total_devices = (int)g_list_length(u->devices);
    status->usb_connected_devices = connected_count(u);
    status->usb_max_channels = u->channels;
    status->usb_available_channels = u->channels - status->usb_connected_devices;
    for (GList *l = u->devices; l != NULL; l = l->next) {
        SpiceUsbredirDeviceInfo *device = g_memdup2(l->data, sizeof *device);
        device->id = g_strdup(device->id);
        device->description = g_strdup(device->description);
        status->devices = g_list_append(status->devices, device);
    }
    return status;
}

void spice_usbredir_status_free(SpiceUsbredirStatus *status)
{
    if (status == NULL)
        return;
    g_list_free_full(status->devices, device_free);
    g_free(status->spice_url);
    g_free(status);
}

int spice_usbredir_connect_device(SpiceUsbredir *u, const char *id, GError **error)
{
    SpiceUsbredirDeviceInfo *device = find_device(u->devices, id);
    if (!u->session_up)
        g_set_error(error, STUB_ERROR, 4, "No SPICE session to redirect USB device '%s' to", id);
    else if (device == NULL)
        g_set_error(error, STUB_ERROR, 5, "Unknown USB device '%s'", id);
    else if (device->is_connected)
        g_set_error(error, STUB_ERROR, 6, "USB device '%s' is already redirected", id);
    else if (connected_count(u) >= u->channels)
        g_set_error(error, STUB_ERROR, 7, "No free USB redirection channel for device '%s'", id);
    else {
        device->is_connected = 1;
        return u->changed = TRUE;
    }
    return 0;
}

int spice_usbredir_disconnect_device(SpiceUsbredir *u, const char *id, GError **error)
{
    SpiceUsbredirDeviceInfo *device = find_device(u->devices, id);
    if (device == NULL)
        g_set_error(error, STUB_ERROR, 5, "Unknown USB device '%s'", id);
    else if (!device->is_connected)
        g_set_error(error, STUB_ERROR, 8, "USB device '%s' is not redirected", id);
    else {
        device->is_connected = 0;
        return u->changed = TRUE;
    }
    return 0;
}
