/*
 * Stand-in for the native RDP engine behind ValviRex.FreeRDPKit (the frdp_* C API its imports name).
 * The real engine cannot be had here. This one speaks no RDP and opens no socket: each session runs
 * an engine thread that plays an RDP client's callback sequence on connect (status changes,
 * certificate verification, authentication when the options lack credentials, gateway consent,
 * access token or smart card choice when the options ask for them, pixel data allocated through
 * the session's allocator, pixel data ready, region updates, cursor, display channel), and then
 * draws a small remote desktop computed from what it is sent: a title bar with user@host and the
 * remote modifier keys, and a text pad that keys, scan codes, unicode text and pasted clipboard
 * text or bitmaps are typed into, and that mouse buttons draw on. Ctrl+C copies the pad's text to
 * the client, Print Screen copies the screen as a BMP, Ctrl+V pastes the client's clipboard.
 * The remote display can be resized and zoomed (desktop scale 100-300%) and is disconnected on
 * request. Strings returned by *_get_copy are malloc'd; the caller frees them with free().
 * Built by the ValviRex.FreeRDPKit project with gcc into libFreeRDPKit.so.
 */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

enum { STATUS_DISCONNECTED, STATUS_CONNECTING, STATUS_CONNECTED, STATUS_DISCONNECTING };
enum { LOG_TRACE, LOG_DEBUG, LOG_INFO, LOG_WARN, LOG_ERROR, LOG_FATAL, LOG_OFF };
enum { AUTH_CREDENTIALS, AUTH_GATEWAY, AUTH_SMART_CARD };
enum { GATEWAY_NEVER = 0 };
enum { GATEWAY_MESSAGE_CONSENT = 1 };
enum { TOKEN_AAD = 0 };
enum { PIXEL_FORMAT_BGRX32, PIXEL_FORMAT_RGBX32 };

/* Local modifier flags the client sends (FRDPSession.SendKeyModifiers), and the remote keys they
 * map to through the options' modifierKeyMapping* values (FRDPModifierKey: 1 Shift .. 4 Meta). */
#define LOCAL_SHIFT (1ull << 17)
#define LOCAL_CTRL (1ull << 18)
#define LOCAL_ALT (1ull << 19)
#define LOCAL_META (1ull << 20)
enum { KEY_NONE, KEY_SHIFT, KEY_CTRL, KEY_ALT, KEY_META };

static char *copy_string(const char *value)
{
	return value ? strdup(value) : NULL;
}

/* ---- library information and errors ---- */

EXPORT char *frdp_info_version_get_copy(void) { return copy_string("1.0.0-stand-in"); }

#ifdef NDEBUG
EXPORT char *frdp_info_build_config_get_copy(void) { return copy_string("Release"); }
EXPORT uint8_t frdp_info_is_debug_get(void) { return 0; }
#else
EXPORT char *frdp_info_build_config_get_copy(void) { return copy_string("Debug"); }
EXPORT uint8_t frdp_info_is_debug_get(void) { return 1; }
#endif

enum { ERROR_CANCELLED = 1, ERROR_AUTHENTICATION = 2, ERROR_CERTIFICATE = 4, ERROR_NEGOTIATION = 8, ERROR_USER = 16 };

#define ERR_SUCCESS 0x00000000u
#define ERR_CONNECT_CANCELLED 0x0002000Bu
#define ERR_AUTHENTICATION_FAILED 0x00020009u
#define ERR_CERTIFICATE_DISTRUSTED 0x00020021u
#define ERR_TRANSPORT_FAILED 0x0002000Du
#define ERR_SECURITY_NEGOTIATION_FAILED 0x0002000Cu
#define ERR_INSUFFICIENT_MEMORY 0x00020018u
#define ERR_LOGOFF_BY_USER 0x0001000Cu

static const struct error_entry {
	uint32_t code;
	const char *category, *name, *message;
	int flags;
} errors[] = {
	{ ERR_SUCCESS, "NONE", "SUCCESS", "Success.", 0 },
	{ ERR_CONNECT_CANCELLED, "CONNECT", "CONNECT_CANCELLED", "The connection was cancelled.", ERROR_CANCELLED },
	{ ERR_AUTHENTICATION_FAILED, "CONNECT", "AUTHENTICATION_FAILED", "Authentication failed: the credentials or the access token were missing or refused.", ERROR_AUTHENTICATION },
	{ ERR_CERTIFICATE_DISTRUSTED, "CONNECT", "CERTIFICATE_DISTRUSTED", "The server's certificate was not trusted.", ERROR_CERTIFICATE },
	{ ERR_TRANSPORT_FAILED, "CONNECT", "TRANSPORT_FAILED", "The connection could not be made: no host name.", 0 },
	{ ERR_SECURITY_NEGOTIATION_FAILED, "CONNECT", "SECURITY_NEGOTIATION_FAILED", "No security protocol is enabled: TLS, NLA and AAD are all off.", ERROR_NEGOTIATION },
	{ ERR_INSUFFICIENT_MEMORY, "CONNECT", "INSUFFICIENT_MEMORY", "The pixel data could not be allocated.", 0 },
	{ ERR_LOGOFF_BY_USER, "INFO", "LOGOFF_BY_USER", "The user disconnected the session.", ERROR_USER },
};

static const struct error_entry *find_error(uint32_t code)
{
	for (size_t index = 0; index < sizeof(errors) / sizeof(errors[0]); index++)
		if (errors[index].code == code)
			return &errors[index];
	return NULL;
}

static char *error_text(uint32_t code, int field)
{
	const struct error_entry *entry = find_error(code);
	char unknown[64];
	if (entry)
		return copy_string(field == 0 ? entry->category : field == 1 ? entry->name : entry->message);
	snprintf(unknown, sizeof(unknown), field == 0 ? "UNKNOWN" : field == 1 ? "UNKNOWN_ERROR" : "Unknown error 0x%08X.", code);
	return copy_string(unknown);
}

static uint8_t error_flag(uint32_t code, int flag)
{
	const struct error_entry *entry = find_error(code);
	return entry && (entry->flags & flag) ? 1 : 0;
}

EXPORT char *frdp_error_category_get_copy(uint32_t code) { return error_text(code, 0); }
EXPORT char *frdp_error_name_get_copy(uint32_t code) { return error_text(code, 1); }
EXPORT char *frdp_error_message_get_copy(uint32_t code) { return error_text(code, 2); }
EXPORT uint8_t frdp_error_is_cancelled_error_get(uint32_t code) { return error_flag(code, ERROR_CANCELLED); }
EXPORT uint8_t frdp_error_is_certificate_distrusted_error_get(uint32_t code) { return error_flag(code, ERROR_CERTIFICATE); }
EXPORT uint8_t frdp_error_is_authentication_error_get(uint32_t code) { return error_flag(code, ERROR_AUTHENTICATION); }
EXPORT uint8_t frdp_error_is_potential_security_negotiation_error_get(uint32_t code) { return error_flag(code, ERROR_NEGOTIATION); }
EXPORT uint8_t frdp_error_is_user_triggered_disconnect_error_get(uint32_t code) { return error_flag(code, ERROR_USER); }

/* ---- logging ---- */

typedef void (*add_log_entry_fn)(void *logger, void *context, const char *message, int severity);

typedef struct frdp_logger_delegate {
	void *context;
	add_log_entry_fn add_log_entry;
} frdp_logger_delegate;

typedef struct frdp_logger {
	pthread_mutex_t lock;
	int level;
	frdp_logger_delegate *delegate;
} frdp_logger;

static frdp_logger shared_logger = { PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP, LOG_INFO, NULL };

EXPORT frdp_logger *frdp_logger_shared_get(void) { return &shared_logger; }

EXPORT int frdp_logger_log_level_get(frdp_logger *logger)
{
	pthread_mutex_lock(&logger->lock);
	int level = logger->level;
	pthread_mutex_unlock(&logger->lock);
	return level;
}

EXPORT void frdp_logger_log_level_set(frdp_logger *logger, int level)
{
	pthread_mutex_lock(&logger->lock);
	logger->level = level;
	pthread_mutex_unlock(&logger->lock);
}

EXPORT void frdp_logger_delegate_set(frdp_logger *logger, frdp_logger_delegate *delegate)
{
	pthread_mutex_lock(&logger->lock);
	logger->delegate = delegate;
	pthread_mutex_unlock(&logger->lock);
}

EXPORT frdp_logger_delegate *frdp_logger_delegate_create(void *context, add_log_entry_fn add_log_entry)
{
	frdp_logger_delegate *delegate = calloc(1, sizeof(*delegate));
	if (delegate) {
		delegate->context = context;
		delegate->add_log_entry = add_log_entry;
	}
	return delegate;
}

EXPORT void frdp_logger_delegate_destroy(frdp_logger_delegate *delegate)
{
	pthread_mutex_lock(&shared_logger.lock);
	if (shared_logger.delegate == delegate)
		shared_logger.delegate = NULL;
	pthread_mutex_unlock(&shared_logger.lock);
	free(delegate);
}

static void log_entry(int severity, const char *format, ...)
{
	char message[512];
	va_list arguments;
	pthread_mutex_lock(&shared_logger.lock);
	frdp_logger_delegate *delegate = shared_logger.delegate;
	if (severity >= shared_logger.level && shared_logger.level < LOG_OFF && delegate && delegate->add_log_entry) {
		va_start(arguments, format);
		vsnprintf(message, sizeof(message), format, arguments);
		va_end(arguments);
		delegate->add_log_entry(&shared_logger, delegate->context, message, severity);
	}
	pthread_mutex_unlock(&shared_logger.lock);
}

/* ---- options: the JSON object of IFreeRDPKitConnectOptions (camelCase keys, numeric enums) ---- */

typedef struct {
	const char *key, *value;
	size_t key_length, value_length;
} json_member;

typedef struct frdp_options {
	char *json;
	json_member *members;
	size_t count;
} frdp_options;

static const char *skip_space(const char *p)
{
	while (*p == ' ' || *p == '\t' || *p == '\n' || *p == '\r')
		p++;
	return p;
}

static const char *skip_string(const char *p)
{
	if (*p++ != '"')
		return NULL;
	while (*p && *p != '"') {
		if ((unsigned char)*p < 0x20)
			return NULL;
		if (*p == '\\') {
			if (!*++p)
				return NULL;
			for (int digit = 1; *p == 'u' && digit <= 4; digit++)
				if (!strchr("0123456789abcdefABCDEF", p[digit]) || !p[digit])
					return NULL;
		}
		p++;
	}
	return *p == '"' ? p + 1 : NULL;
}

/* Returns the end of the JSON value at p, or NULL when it is not well formed. */
static const char *skip_value(const char *p, int depth)
{
	p = skip_space(p);
	if (depth > 64)
		return NULL;
	if (*p == '"')
		return skip_string(p);
	if (*p == '{' || *p == '[') {
		char close = *p == '{' ? '}' : ']';
		p = skip_space(p + 1);
		if (*p == close)
			return p + 1;
		for (;;) {
			if (close == '}') {
				if (!(p = skip_string(skip_space(p))) || *(p = skip_space(p)) != ':')
					return NULL;
				p++;
			}
			if (!(p = skip_value(p, depth + 1)))
				return NULL;
			p = skip_space(p);
			if (*p == close)
				return p + 1;
			if (*p++ != ',')
				return NULL;
		}
	}
	if (!strncmp(p, "true", 4))
		return p + 4;
	if (!strncmp(p, "false", 5))
		return p + 5;
	if (!strncmp(p, "null", 4))
		return p + 4;
	char *end;
	strtod(p, &end);
	return end == p ? NULL : end;
}

EXPORT void frdp_options_destroy(frdp_options *options)
{
	if (!options)
		return;
	free(options->json);
	free(options->members);
	free(options);
}

EXPORT frdp_options *frdp_options_create_with_json(const char *json)
{
	if (!json)
		return NULL;
	frdp_options *options = calloc(1, sizeof(*options));
	if (!options || !(options->json = strdup(json)))
		goto fail;
	const char *p = skip_space(options->json);
	if (*p++ != '{')
		goto fail;
	p = skip_space(p);
	while (*p != '}') {
		json_member member;
		member.key = p + 1;
		if (!(p = skip_string(p)))
			goto fail;
		member.key_length = (size_t)(p - 1 - member.key);
		if (*(p = skip_space(p)) != ':')
			goto fail;
		member.value = skip_space(p + 1);
		if (!(p = skip_value(member.value, 0)))
			goto fail;
		member.value_length = (size_t)(p - member.value);
		json_member *members = realloc(options->members, (options->count + 1) * sizeof(json_member));
		if (!members)
			goto fail;
		options->members = members;
		options->members[options->count++] = member;
		p = skip_space(p);
		if (*p == ',')
			p = skip_space(p + 1);
		else if (*p != '}')
			goto fail;
	}
	if (*skip_space(p + 1))
		goto fail;
	return options;
fail:
	frdp_options_destroy(options);
	return NULL;
}

static const json_member *find_member(const frdp_options *options, const char *key)
{
	for (size_t index = 0; index < options->count; index++)
		if (options->members[index].key_length == strlen(key) && !memcmp(options->members[index].key, key, options->members[index].key_length))
			return &options->members[index];
	return NULL;
}

static double option_number(const frdp_options *options, const char *key, double fallback)
{
	const json_member *member = find_member(options, key);
	char *end;
	double value = member ? strtod(member->value, &end) : 0;
	return member && end != member->value ? value : fallback;
}

static int option_bool(const frdp_options *options, const char *key, int fallback)
{
	const json_member *member = find_member(options, key);
	return !member ? fallback : !strncmp(member->value, "true", 4) ? 1 : !strncmp(member->value, "false", 5) ? 0 : fallback;
}

static void put_utf8(char **out, uint32_t codepoint)
{
	unsigned char *o = (unsigned char *)*out;
	if (codepoint < 0x80)
		*o++ = (unsigned char)codepoint;
	else if (codepoint < 0x800)
		*o++ = 0xC0 | (codepoint >> 6), *o++ = 0x80 | (codepoint & 0x3F);
	else if (codepoint < 0x10000)
		*o++ = 0xE0 | (codepoint >> 12), *o++ = 0x80 | ((codepoint >> 6) & 0x3F), *o++ = 0x80 | (codepoint & 0x3F);
	else
		*o++ = 0xF0 | (codepoint >> 18), *o++ = 0x80 | ((codepoint >> 12) & 0x3F), *o++ = 0x80 | ((codepoint >> 6) & 0x3F), *o++ = 0x80 | (codepoint & 0x3F);
	*out = (char *)o;
}

/* A string member decoded to a malloc'd UTF-8 string; NULL when absent, null or not a string. */
static char *option_string(const frdp_options *options, const char *key)
{
	const json_member *member = find_member(options, key);
	if (!member || member->value[0] != '"')
		return NULL;
	char *result = malloc(member->value_length), *out = result;
	const char *p = member->value + 1, *end = member->value + member->value_length - 1;
	if (!result)
		return NULL;
	while (p < end) {
		if (*p != '\\') {
			*out++ = *p++;
			continue;
		}
		char escape = p[1];
		p += 2;
		if (escape == 'u') {
			uint32_t codepoint = (uint32_t)strtoul((char[5]){ p[0], p[1], p[2], p[3], 0 }, NULL, 16);
			p += 4;
			if (codepoint >= 0xD800 && codepoint < 0xDC00 && p[0] == '\\' && p[1] == 'u') {
				uint32_t low = (uint32_t)strtoul((char[5]){ p[2], p[3], p[4], p[5], 0 }, NULL, 16);
				codepoint = 0x10000 + ((codepoint - 0xD800) << 10) + (low - 0xDC00);
				p += 6;
			}
			put_utf8(&out, codepoint);
		} else
			*out++ = escape == 'n' ? '\n' : escape == 't' ? '\t' : escape == 'r' ? '\r' : escape == 'b' ? '\b' : escape == 'f' ? '\f' : escape;
	}
	*out = 0;
	return result;
}

EXPORT uint32_t frdp_options_screen_width_get(frdp_options *options) { return (uint32_t)option_number(options, "screenWidth", 1024); }

EXPORT char *frdp_options_json_string_get_copy(frdp_options *options) { return copy_string(options->json); }

/* ---- pixel data allocators and session delegates ---- */

typedef struct frdp_pixel_data_allocator {
	void *(*allocate)(void *allocator, size_t size);
	void (*destroy)(void *allocator, void *allocation, size_t size);
} frdp_pixel_data_allocator;

EXPORT frdp_pixel_data_allocator *frdp_pixel_data_allocator_create(void *(*allocate)(void *, size_t), void (*destroy)(void *, void *, size_t))
{
	frdp_pixel_data_allocator *allocator = calloc(1, sizeof(*allocator));
	if (allocator) {
		allocator->allocate = allocate;
		allocator->destroy = destroy;
	}
	return allocator;
}

EXPORT void frdp_pixel_data_allocator_destroy(frdp_pixel_data_allocator *allocator) { free(allocator); }

typedef struct {
	char *identifier, *container_name, *reader, *user, *domain, *subject, *issuer, *upn;
} frdp_smart_card_certificate;

typedef struct frdp_session_delegate {
	void (*connection_status_did_change)(void *context, int status, uint32_t error);
	void (*will_destroy_pixel_data)(void *context, void *pixel_data, size_t size);
	void (*pixel_data_is_ready)(void *context, void *pixel_data, size_t size);
	void (*did_change_screen_size)(void *context, uint32_t width, uint32_t height);
	void (*did_update_region)(void *context, double x, double y, double width, double height);
	uint8_t (*authenticate)(void *context, int kind, char **username, char **domain, char **password);
	uint8_t (*verify_x509_certificate)(void *context, const char *hostname, uint16_t port, const void *data, uint32_t size);
	void (*set_default_cursor)(void *context);
	void (*set_cursor)(void *context, int64_t identifier, const void *image, int32_t image_size, double pixels_width, double pixels_height, double image_width, double image_height, int64_t bits_per_sample, int64_t samples_per_pixel, int64_t bytes_per_row, int64_t bits_per_pixel, uint8_t has_alpha, uint8_t alpha_last, double hotspot_x, double hotspot_y);
	void (*will_reconnect)(void *context);
	void (*did_reconnect)(void *context);
	uint8_t (*present_gateway_message)(void *context, const char *message, int type, uint8_t is_consent_mandatory);
	int (*select_smart_card_certificate)(void *context, const frdp_smart_card_certificate *certificates, uint32_t count, uint8_t for_gateway);
	void (*did_receive_clipboard_string)(void *context, const char *value);
	void (*did_receive_clipboard_bmp_image)(void *context, const void *data, uint32_t size);
	void (*did_initialize_display_channel)(void *context);
	void (*get_access_token)(void *context, void *request);
} frdp_session_delegate;

EXPORT frdp_session_delegate *frdp_session_delegate_create(
	void *connection_status_did_change, void *will_destroy_pixel_data, void *pixel_data_is_ready, void *did_change_screen_size,
	void *did_update_region, void *authenticate, void *verify_x509_certificate, void *set_default_cursor, void *set_cursor,
	void *will_reconnect, void *did_reconnect, void *present_gateway_message, void *select_smart_card_certificate,
	void *did_receive_clipboard_string, void *did_receive_clipboard_bmp_image, void *did_initialize_display_channel, void *get_access_token)
{
	void *callbacks[] = { connection_status_did_change, will_destroy_pixel_data, pixel_data_is_ready, did_change_screen_size,
		did_update_region, authenticate, verify_x509_certificate, set_default_cursor, set_cursor, will_reconnect, did_reconnect,
		present_gateway_message, select_smart_card_certificate, did_receive_clipboard_string, did_receive_clipboard_bmp_image,
		did_initialize_display_channel, get_access_token };
	_Static_assert(sizeof(callbacks) == sizeof(frdp_session_delegate), "one pointer per callback");
	frdp_session_delegate *delegate = malloc(sizeof(*delegate));
	if (delegate)
		memcpy(delegate, callbacks, sizeof(*delegate));
	return delegate;
}

EXPORT void frdp_session_delegate_destroy(frdp_session_delegate *delegate) { free(delegate); }

/* ---- sessions ---- */

enum { WORK_KEY_DOWN, WORK_KEY_UP, WORK_SCAN_DOWN, WORK_SCAN_UP, WORK_MODIFIERS, WORK_TEXT, WORK_MOUSE_DOWN, WORK_MOUSE_UP, WORK_MOUSE_MOVE,
	WORK_SCROLL, WORK_CLIPBOARD_TEXT, WORK_CLIPBOARD_BMP, WORK_DISPLAY, WORK_REDRAW, WORK_DISCONNECT };

typedef struct work {
	int kind;
	uint32_t code, width, height, flag;
	uint64_t flags;
	double x, y, delta_x, delta_y;
	char *text;
	uint8_t *data;
	size_t length;
	struct work *next;
} work;

typedef struct frdp_access_token_request {
	int type, state; /* state: 0 waiting, 1 token, 2 redirect URL, 3 failed */
	char *scope, *req_cnf, *result;
	struct frdp_session *session;
} frdp_access_token_request;

typedef struct frdp_session {
	pthread_mutex_t lock;
	pthread_cond_t changed;
	frdp_options *options;
	void *context;
	frdp_pixel_data_allocator *allocator;
	frdp_session_delegate callbacks;
	int has_delegate;
	pthread_t thread;
	int thread_started, stop, disconnect_requested;
	work *head, *tail;
	/* Read by the getters, written under the lock. */
	int status, display_ready, remote_control, rgbx;
	uint32_t width, height, desktop_scale, device_scale, requested_scale;
	/* Engine thread only. */
	uint8_t *pixels;
	size_t pixels_size;
	char *username, *domain, *password, *text, *clipboard_text;
	uint8_t *clipboard_bmp;
	size_t clipboard_bmp_length;
	int shift_held, ctrl_held, buttons, scroll;
	unsigned remote_modifiers;
} frdp_session;

#define CALLBACK(session, name, ...) do { frdp_session_delegate delegate_; if (get_delegate(session, &delegate_) && delegate_.name) delegate_.name((session)->context, ##__VA_ARGS__); } while (0)

static int get_delegate(frdp_session *session, frdp_session_delegate *delegate)
{
	pthread_mutex_lock(&session->lock);
	int has_delegate = session->has_delegate;
	*delegate = session->callbacks;
	pthread_mutex_unlock(&session->lock);
	return has_delegate;
}

static uint32_t locked_value(frdp_session *session, uint32_t *value)
{
	pthread_mutex_lock(&session->lock);
	uint32_t result = *value;
	pthread_mutex_unlock(&session->lock);
	return result;
}

static void set_status(frdp_session *session, int status, uint32_t error)
{
	pthread_mutex_lock(&session->lock);
	session->status = status;
	if (status != STATUS_CONNECTED)
		session->display_ready = 0;
	pthread_mutex_unlock(&session->lock);
	log_entry(LOG_INFO, "session status %d, error 0x%08X", status, error);
	CALLBACK(session, connection_status_did_change, status, error);
}

static int aborted(frdp_session *session)
{
	pthread_mutex_lock(&session->lock);
	int result = session->stop || session->disconnect_requested;
	pthread_mutex_unlock(&session->lock);
	return result;
}

static uint32_t hash_text(const char *text)
{
	uint32_t hash = 2166136261u;
	while (text && *text)
		hash = (hash ^ (unsigned char)*text++) * 16777619u;
	return hash;
}

static int is_blank(const char *text) { return !text || !*text; }

/* ---- drawing ---- */

static void put_pixel(frdp_session *session, int x, int y, uint32_t rgb)
{
	uint8_t *pixel = session->pixels + ((size_t)y * session->width + (size_t)x) * 4;
	int rgbx = session->rgbx;
	pixel[0] = rgbx ? rgb >> 16 : rgb & 0xFF;
	pixel[1] = (rgb >> 8) & 0xFF;
	pixel[2] = rgbx ? rgb & 0xFF : rgb >> 16;
	pixel[3] = 0xFF;
}

static uint32_t get_pixel(frdp_session *session, int x, int y)
{
	uint8_t *pixel = session->pixels + ((size_t)y * session->width + (size_t)x) * 4;
	int rgbx = session->rgbx;
	return rgbx ? (uint32_t)pixel[0] << 16 | pixel[1] << 8 | pixel[2] : (uint32_t)pixel[2] << 16 | pixel[1] << 8 | pixel[0];
}

typedef struct { int x, y, width, height; } rect;

/* Clips the rectangle to the given area; returns 0 when nothing is left. */
static int clip(rect *r, rect area)
{
	int right = r->x + r->width, bottom = r->y + r->height;
	if (r->x < area.x) r->x = area.x;
	if (r->y < area.y) r->y = area.y;
	if (right > area.x + area.width) right = area.x + area.width;
	if (bottom > area.y + area.height) bottom = area.y + area.height;
	r->width = right - r->x;
	r->height = bottom - r->y;
	return r->width > 0 && r->height > 0;
}

static rect screen_area(frdp_session *session) { return (rect){ 0, 0, (int)session->width, (int)session->height }; }

static void fill(frdp_session *session, rect r, rect area, uint32_t rgb)
{
	if (!clip(&r, area))
		return;
	for (int y = r.y; y < r.y + r.height; y++)
		for (int x = r.x; x < r.x + r.width; x++)
			put_pixel(session, x, y, rgb);
}

static void report_region(frdp_session *session, rect r)
{
	if (clip(&r, screen_area(session)))
		CALLBACK(session, did_update_region, r.x, r.y, r.width, r.height);
}

static int cell_width(frdp_session *session) { return (int)(8 * session->desktop_scale / 100); }
static int cell_height(frdp_session *session) { return (int)(16 * session->desktop_scale / 100); }
static int title_height(frdp_session *session) { return cell_height(session) + 4; }

static rect pad_area(frdp_session *session)
{
	return (rect){ 0, title_height(session), (int)session->width, (int)session->height - title_height(session) };
}

/* A glyph is computed from the code point: rows 2-5 show the low byte's bits, rows 6-9 the next
 * byte and rows 10-13 the rest, one bit per column; a space is blank. */
static int glyph_bit(uint32_t codepoint, int column, int row)
{
	if (codepoint == ' ' || row < 2 || row > 13)
		return 0;
	return (codepoint >> (((row - 2) / 4) * 8 + (7 - column))) & 1;
}

static rect draw_glyph(frdp_session *session, int x, int y, uint32_t codepoint, uint32_t foreground, uint32_t background, rect area)
{
	int width = cell_width(session), height = cell_height(session);
	rect cell = { x, y, width, height };
	for (int py = 0; py < height; py++)
		for (int px = 0; px < width; px++)
			if (x + px >= area.x && x + px < area.x + area.width && y + py >= area.y && y + py < area.y + area.height)
				put_pixel(session, x + px, y + py, glyph_bit(codepoint, px * 8 / width, py * 16 / height) ? foreground : background);
	return cell;
}

static uint32_t next_codepoint(const char **text)
{
	const unsigned char *p = (const unsigned char *)*text;
	uint32_t codepoint = *p++;
	int extra = codepoint >= 0xF0 ? 3 : codepoint >= 0xE0 ? 2 : codepoint >= 0xC0 ? 1 : 0;
	codepoint &= extra ? 0x3F >> extra : 0xFF;
	while (extra-- && (*p & 0xC0) == 0x80)
		codepoint = (codepoint << 6) | (*p++ & 0x3F);
	*text = (const char *)p;
	return codepoint;
}

static uint32_t title_color(frdp_session *session) { return 0x204060 + (hash_text(session->options->json) & 0x1F1F1F); }

static void draw_modifiers(frdp_session *session)
{
	int size = cell_height(session) / 2, y = (title_height(session) - size) / 2;
	for (int key = KEY_SHIFT; key <= KEY_META; key++) {
		rect square = { (int)session->width - (KEY_META - key + 1) * (size + 4), y, size, size };
		fill(session, square, screen_area(session), session->remote_modifiers & (1u << key) ? 0xFFD000 : 0x101010);
	}
}

static rect modifiers_area(frdp_session *session)
{
	int width = (KEY_META - KEY_SHIFT + 1) * (cell_height(session) / 2 + 4);
	return (rect){ (int)session->width - width, 0, width, title_height(session) };
}

static void draw_title(frdp_session *session)
{
	char *hostname = option_string(session->options, "hostname");
	char title[512];
	snprintf(title, sizeof(title), "%s@%s", session->username ? session->username : "", hostname ? hostname : "");
	free(hostname);
	rect area = screen_area(session), bar = { 0, 0, (int)session->width, title_height(session) };
	fill(session, bar, area, title_color(session));
	const char *p = title;
	for (int x = 2; *p; x += cell_width(session))
		draw_glyph(session, x, 2, next_codepoint(&p), 0xFFFFFF, title_color(session), area);
	draw_modifiers(session);
}

/* Lays out the pad's text up to its end; the position where the next character goes. */
static void pad_position(frdp_session *session, int *column, int *row)
{
	int columns = (int)session->width / cell_width(session);
	const char *p = session->text ? session->text : "";
	*column = *row = 0;
	while (*p) {
		uint32_t codepoint = next_codepoint(&p);
		if (codepoint == '\n') {
			*column = 0, ++*row;
			continue;
		}
		if (*column >= columns)
			*column = 0, ++*row;
		++*column;
	}
	if (*column >= columns)
		*column = 0, ++*row;
}

static void draw_pad(frdp_session *session)
{
	rect area = pad_area(session);
	int columns = (int)session->width / cell_width(session), column = 0, row = 0;
	fill(session, area, area, 0xF0F0F0);
	for (const char *p = session->text ? session->text : ""; *p;) {
		uint32_t codepoint = next_codepoint(&p);
		if (codepoint == '\n') {
			column = 0, row++;
			continue;
		}
		if (column >= columns)
			column = 0, row++;
		draw_glyph(session, column++ * cell_width(session), area.y + row * cell_height(session) - session->scroll, codepoint, 0x000000, 0xF0F0F0, area);
	}
}

static void draw_all(frdp_session *session)
{
	draw_title(session);
	draw_pad(session);
}

/* ---- the remote desktop's answers to input ---- */

static void append_text(frdp_session *session, const char *text, size_t length)
{
	size_t old_length = session->text ? strlen(session->text) : 0;
	char *grown = realloc(session->text, old_length + length + 1);
	if (!grown)
		return;
	memcpy(grown + old_length, text, length);
	grown[old_length + length] = 0;
	session->text = grown;
}

static void type_codepoint(frdp_session *session, uint32_t codepoint)
{
	char encoded[4], *end = encoded;
	int column, row;
	if (codepoint == '\b') {
		size_t length = session->text ? strlen(session->text) : 0;
		while (length > 0 && (session->text[--length] & 0xC0) == 0x80)
			;
		if (!session->text || !session->text[0])
			return;
		session->text[length] = 0;
		draw_pad(session);
		report_region(session, pad_area(session));
		return;
	}
	if (codepoint == '\r')
		codepoint = '\n';
	if (codepoint < 0x20 && codepoint != '\n')
		return;
	pad_position(session, &column, &row);
	put_utf8(&end, codepoint);
	append_text(session, encoded, (size_t)(end - encoded));
	if (codepoint == '\n')
		return;
	rect area = pad_area(session);
	rect cell = draw_glyph(session, column * cell_width(session), area.y + row * cell_height(session) - session->scroll, codepoint, 0x000000, 0xF0F0F0, area);
	if (clip(&cell, area))
		report_region(session, cell);
}

static void type_text(frdp_session *session, const char *text)
{
	while (text && *text)
		type_codepoint(session, next_codepoint(&text));
}

/* The character a Windows virtual key types on a US layout, or 0. */
static uint32_t virtual_key_character(uint32_t key, int shift)
{
	if (key >= 0x41 && key <= 0x5A)
		return shift ? key : key + 0x20;
	if (key >= 0x30 && key <= 0x39)
		return shift ? (uint32_t)")!@#$%^&*("[key - 0x30] : key;
	return key == 0x20 ? ' ' : key == 0x0D ? '\n' : key == 0x08 ? '\b' : 0;
}

static int remote_key_held(frdp_session *session, int key) { return (session->remote_modifiers >> key) & 1; }

static void paste_bitmap(frdp_session *session);

static void copy_screen(frdp_session *session)
{
	uint32_t width = session->width, height = session->height, size = 54 + width * height * 4;
	uint8_t *bmp = calloc(1, size);
	if (!bmp)
		return;
	uint32_t header[] = { size, 0, 54, 40, width, (uint32_t)-(int32_t)height, 1 | (32u << 16), 0, width * height * 4, 2835, 2835, 0, 0 };
	bmp[0] = 'B', bmp[1] = 'M';
	memcpy(bmp + 2, header, sizeof(header));
	for (uint32_t y = 0; y < height; y++)
		for (uint32_t x = 0; x < width; x++) {
			uint32_t rgb = get_pixel(session, (int)x, (int)y);
			uint8_t *pixel = bmp + 54 + ((size_t)y * width + x) * 4;
			pixel[0] = rgb & 0xFF, pixel[1] = (rgb >> 8) & 0xFF, pixel[2] = rgb >> 16, pixel[3] = 0xFF;
		}
	CALLBACK(session, did_receive_clipboard_bmp_image, bmp, size);
	free(bmp);
}

static void key_down(frdp_session *session, uint32_t key, const char *characters)
{
	int ctrl = session->ctrl_held || remote_key_held(session, KEY_CTRL);
	if (key == 0x10 || key == 0xA0 || key == 0xA1 || key == 0x11 || key == 0xA2 || key == 0xA3) {
		*(key == 0x11 || key >= 0xA2 ? &session->ctrl_held : &session->shift_held) = 1;
		return;
	}
	int redirect_clipboard = option_bool(session->options, "redirectClipboard", 1);
	if (ctrl && key == 'C') {
		if (redirect_clipboard)
			CALLBACK(session, did_receive_clipboard_string, session->text ? session->text : "");
	} else if (ctrl && key == 'V') {
		if (session->clipboard_bmp)
			paste_bitmap(session);
		else
			type_text(session, session->clipboard_text);
	} else if (key == 0x2C) {
		if (redirect_clipboard)
			copy_screen(session);
	} else if (!ctrl && !is_blank(characters))
		type_text(session, characters);
	else if (!ctrl) {
		uint32_t character = virtual_key_character(key, session->shift_held || remote_key_held(session, KEY_SHIFT));
		if (character)
			type_codepoint(session, character);
	}
}

/* The shift and control keys (VK_SHIFT, VK_CONTROL and their left and right forms) are let go. */
static void key_up(frdp_session *session, uint32_t key)
{
	if (key == 0x10 || key == 0xA0 || key == 0xA1 || key == 0x11 || key == 0xA2 || key == 0xA3)
		*(key == 0x11 || key >= 0xA2 ? &session->ctrl_held : &session->shift_held) = 0;
}

/* Scan codes of set 1 on a US layout: the rows of the main block, and the shift and control keys. */
static void scan_code(frdp_session *session, uint32_t code, int extended, int down)
{
	static const char *rows[] = { "1234567890", "qwertyuiop", "asdfghjkl", "zxcvbnm" };
	static const uint32_t starts[] = { 0x02, 0x10, 0x1E, 0x2C };
	if (code == 0x2A || code == 0x36) {
		session->shift_held = down;
		return;
	}
	if (code == 0x1D) {
		session->ctrl_held = down;
		return;
	}
	if (!down)
		return;
	if (code == 0x1C || code == 0x0E || code == 0x39) {
		type_codepoint(session, code == 0x1C ? '\n' : code == 0x0E ? '\b' : ' ');
		return;
	}
	for (int index = 0; index < 4 && !extended; index++)
		if (code >= starts[index] && code < starts[index] + strlen(rows[index])) {
			char character = rows[index][code - starts[index]];
			key_down(session, (uint32_t)(character >= 'a' ? character - 0x20 : character), NULL);
		}
}

static void set_modifiers(frdp_session *session, uint64_t flags)
{
	static const struct { uint64_t flag; const char *mapping; int fallback; } locals[] = {
		{ LOCAL_SHIFT, "modifierKeyMappingShift", KEY_SHIFT }, { LOCAL_CTRL, "modifierKeyMappingCtrl", KEY_CTRL },
		{ LOCAL_ALT, "modifierKeyMappingAlt", KEY_ALT }, { LOCAL_META, "modifierKeyMappingMeta", KEY_META },
	};
	unsigned remote = 0;
	for (int index = 0; index < 4; index++) {
		int key = (int)option_number(session->options, locals[index].mapping, locals[index].fallback);
		if ((flags & locals[index].flag) && key > KEY_NONE && key <= KEY_META)
			remote |= 1u << key;
	}
	if (remote == session->remote_modifiers)
		return;
	session->remote_modifiers = remote;
	draw_modifiers(session);
	report_region(session, modifiers_area(session));
}

/* Keeps coordinates and distances within what an int holds. */
static double clamp(double value) { return value < -100000 ? -100000 : value > 100000 ? 100000 : value; }

static void mouse_draw(frdp_session *session, double x, double y)
{
	static const uint32_t colors[] = { 0xD03030, 0x30A030, 0x3030D0 };
	uint32_t color = 0;
	for (int button = 0; button < 3; button++)
		if (session->buttons & (1 << button))
			color |= colors[button];
	rect dot = { (int)clamp(x) - 2, (int)clamp(y) - 2, 5, 5 };
	fill(session, dot, pad_area(session), color);
	if (clip(&dot, pad_area(session)))
		report_region(session, dot);
}

static void scroll_pad(frdp_session *session, double delta, int precise)
{
	int scroll = session->scroll - (int)clamp(precise ? delta : delta * cell_height(session));
	if (scroll < 0)
		scroll = 0;
	if (scroll == session->scroll)
		return;
	session->scroll = scroll;
	draw_pad(session);
	report_region(session, pad_area(session));
}

static uint32_t read_u32(const uint8_t *p) { return (uint32_t)p[0] | (uint32_t)p[1] << 8 | (uint32_t)p[2] << 16 | (uint32_t)p[3] << 24; }

/* Checks a BMP file of 24 or 32 bits per pixel, uncompressed; gives its size and pixel layout. */
static int bmp_layout(const uint8_t *data, size_t length, int *width, int *height, int *bottom_up, size_t *stride, int *bytes_per_pixel)
{
	if (length < 54 || data[0] != 'B' || data[1] != 'M')
		return 0;
	uint32_t offset = read_u32(data + 10), compression = read_u32(data + 30);
	int bits = data[28] | data[29] << 8;
	*width = (int32_t)read_u32(data + 18);
	*height = (int32_t)read_u32(data + 22);
	*bottom_up = *height > 0;
	if (*height < 0)
		*height = -*height;
	if ((bits != 24 && bits != 32) || (compression != 0 && compression != 3) || *width <= 0 || *width > 16384 || *height <= 0 || *height > 16384)
		return 0;
	*bytes_per_pixel = bits / 8;
	*stride = ((size_t)*width * (size_t)bits / 8 + 3) & ~(size_t)3;
	return offset <= length && *stride * (size_t)*height <= length - offset;
}

static void paste_bitmap(frdp_session *session)
{
	int width, height, bottom_up, bytes_per_pixel, column, row;
	size_t stride;
	const uint8_t *data = session->clipboard_bmp;
	if (!bmp_layout(data, session->clipboard_bmp_length, &width, &height, &bottom_up, &stride, &bytes_per_pixel))
		return;
	pad_position(session, &column, &row);
	rect area = pad_area(session), image = { column * cell_width(session), area.y + row * cell_height(session) - session->scroll, width, height };
	for (int y = 0; y < height; y++)
		for (int x = 0; x < width; x++) {
			const uint8_t *pixel = data + read_u32(data + 10) + (size_t)(bottom_up ? height - 1 - y : y) * stride + (size_t)x * (size_t)bytes_per_pixel;
			if (image.x + x < area.x + area.width && image.y + y >= area.y && image.y + y < area.y + area.height)
				put_pixel(session, image.x + x, image.y + y, (uint32_t)pixel[2] << 16 | pixel[1] << 8 | pixel[0]);
		}
	if (clip(&image, area))
		report_region(session, image);
}

/* ---- pixel data ---- */

static int allocate_pixels(frdp_session *session)
{
	size_t size = (size_t)session->width * session->height * 4;
	session->pixels = session->allocator ? session->allocator->allocate(session->allocator, size) : calloc(1, size);
	session->pixels_size = session->pixels ? size : 0;
	return session->pixels != NULL;
}

static void release_pixels(frdp_session *session)
{
	if (!session->pixels)
		return;
	CALLBACK(session, will_destroy_pixel_data, session->pixels, session->pixels_size);
	if (session->allocator)
		session->allocator->destroy(session->allocator, session->pixels, session->pixels_size);
	else
		free(session->pixels);
	session->pixels = NULL;
	session->pixels_size = 0;
}

/* Reallocates the pixel data at the current size, redraws it and tells the client. */
static int present_screen(frdp_session *session, int resized)
{
	release_pixels(session);
	if (!allocate_pixels(session))
		return 0;
	draw_all(session);
	if (resized)
		CALLBACK(session, did_change_screen_size, session->width, session->height);
	CALLBACK(session, pixel_data_is_ready, session->pixels, session->pixels_size);
	report_region(session, screen_area(session));
	return 1;
}

static void set_cursor(frdp_session *session)
{
	/* An arrow: a right triangle with a black edge and a white inside, computed per pixel. */
	enum { SIZE = 16 };
	uint8_t image[SIZE * SIZE * 4];
	for (int y = 0; y < SIZE; y++)
		for (int x = 0; x < SIZE; x++) {
			uint8_t *pixel = image + (y * SIZE + x) * 4;
			int inside = x <= y && x + y < 2 * SIZE - 4, edge = inside && (x == 0 || x == y || x + y >= 2 * SIZE - 6);
			pixel[0] = pixel[1] = pixel[2] = edge ? 0x00 : 0xFF;
			pixel[3] = inside ? 0xFF : 0x00;
		}
	CALLBACK(session, set_cursor, 1, image, (int32_t)sizeof(image), SIZE, SIZE, SIZE, SIZE, 8, 4, SIZE * 4, 32, 1, 1, 0, 0);
}

/* ---- connecting ---- */

static void der_length(uint8_t **out, size_t length)
{
	if (length < 0x80)
		*(*out)++ = (uint8_t)length;
	else
		*(*out)++ = 0x82, *(*out)++ = (uint8_t)(length >> 8), *(*out)++ = (uint8_t)length;
}

/* The server certificate: a DER SEQUENCE of the subject (UTF8String "CN=host") and the port. */
static size_t make_certificate(const char *hostname, uint16_t port, uint8_t *out)
{
	size_t subject_length = strlen(hostname) + 3, content_length = subject_length + (subject_length < 0x80 ? 2 : 4) + 4;
	uint8_t *p = out;
	*p++ = 0x30;
	der_length(&p, content_length);
	*p++ = 0x0C;
	der_length(&p, subject_length);
	memcpy(p, "CN=", 3);
	memcpy(p + 3, hostname, subject_length - 3);
	p += subject_length;
	*p++ = 0x02, *p++ = 2, *p++ = (uint8_t)(port >> 8), *p++ = (uint8_t)port;
	return (size_t)(p - out);
}

/* Asks for credentials of the kind; 0 when declined, else both values are non-blank or it fails. */
static uint32_t authenticate(frdp_session *session, int kind, char **username, char **domain, char **password)
{
	frdp_session_delegate delegate;
	if (!get_delegate(session, &delegate) || !delegate.authenticate || !delegate.authenticate(session->context, kind, username, domain, password))
		return ERR_CONNECT_CANCELLED;
	if (aborted(session))
		return ERR_CONNECT_CANCELLED;
	return (kind != AUTH_SMART_CARD && is_blank(*username)) || is_blank(*password) ? ERR_AUTHENTICATION_FAILED : ERR_SUCCESS;
}

static uint32_t connect_gateway(frdp_session *session)
{
	frdp_options *options = session->options;
	char *hostname = option_string(options, "gatewayHostname"), *username = option_string(options, "gatewayUsername");
	char *domain = option_string(options, "gatewayDomain"), *password = option_string(options, "gatewayPassword");
	char *token = option_string(options, "gatewayAccessToken"), *target = option_string(options, "hostname"), message[512];
	uint32_t error = ERR_SUCCESS;
	if (is_blank(hostname))
		error = ERR_TRANSPORT_FAILED;
	else if ((is_blank(username) || is_blank(password)) && is_blank(token))
		error = authenticate(session, AUTH_GATEWAY, &username, &domain, &password);
	if (!error) {
		frdp_session_delegate delegate;
		snprintf(message, sizeof(message), "%s:%d admits %s to %s only for approved use.", hostname, (int)option_number(options, "gatewayPort", 443),
			username ? username : "this user", target ? target : "");
		if (get_delegate(session, &delegate) && delegate.present_gateway_message &&
			!delegate.present_gateway_message(session->context, message, GATEWAY_MESSAGE_CONSENT, 1))
			error = ERR_CONNECT_CANCELLED;
	}
	free(hostname), free(username), free(domain), free(password), free(token), free(target);
	return error;
}

static char *url_encode(const char *text)
{
	char *result = malloc(strlen(text) * 3 + 1), *out = result;
	for (; result && *text; text++)
		if ((*text >= 'a' && *text <= 'z') || (*text >= 'A' && *text <= 'Z') || (*text >= '0' && *text <= '9') || strchr("-_.~", *text))
			*out++ = *text;
		else
			out += sprintf(out, "%%%02X", (unsigned char)*text);
	if (result)
		*out = 0;
	return result;
}

static uint32_t request_access_token(frdp_session *session, const char *hostname)
{
	frdp_access_token_request request = { TOKEN_AAD, 0, malloc(strlen(hostname) + 32), malloc(32), NULL, session };
	frdp_session_delegate delegate;
	if (!request.scope || !request.req_cnf)
		return free(request.scope), free(request.req_cnf), ERR_INSUFFICIENT_MEMORY;
	sprintf(request.scope, "rdp://%s/user_impersonation", hostname);
	sprintf(request.req_cnf, "%08x%08x", hash_text(hostname), hash_text(request.scope));
	if (get_delegate(session, &delegate) && delegate.get_access_token)
		delegate.get_access_token(session->context, &request);
	else
		request.state = 3;
	pthread_mutex_lock(&session->lock);
	while (request.state == 0 && !session->stop && !session->disconnect_requested)
		pthread_cond_wait(&session->changed, &session->lock);
	pthread_mutex_unlock(&session->lock);
	/* A redirect URL carries the authorization code the token is redeemed for. */
	uint32_t error = request.state == 1 || (request.state == 2 && strstr(request.result, "code=")) ? ERR_SUCCESS
		: request.state == 0 ? ERR_CONNECT_CANCELLED : ERR_AUTHENTICATION_FAILED;
	free(request.scope), free(request.req_cnf), free(request.result);
	return error;
}

static uint32_t choose_smart_card(frdp_session *session)
{
	char identifier[16], container[64], subject[256], issuer[256], upn[256];
	const char *user = session->username ? session->username : "", *domain = session->domain ? session->domain : "";
	snprintf(identifier, sizeof(identifier), "%08x", hash_text(user));
	snprintf(container, sizeof(container), "container-%s", identifier);
	snprintf(subject, sizeof(subject), "CN=%s", user);
	snprintf(issuer, sizeof(issuer), "CN=%s Issuing CA", domain);
	snprintf(upn, sizeof(upn), "%s@%s", user, domain);
	frdp_smart_card_certificate certificate = { identifier, container, "Stand-in Reader 0", (char *)user, (char *)domain, subject, issuer, upn };
	frdp_session_delegate delegate;
	int chosen = get_delegate(session, &delegate) && delegate.select_smart_card_certificate
		? delegate.select_smart_card_certificate(session->context, &certificate, 1, 0) : -1;
	if (chosen != 0 || aborted(session))
		return ERR_CONNECT_CANCELLED;
	return is_blank(session->password) ? authenticate(session, AUTH_SMART_CARD, &session->username, &session->domain, &session->password) : ERR_SUCCESS;
}

static uint32_t connect_sequence(frdp_session *session)
{
	frdp_options *options = session->options;
	char *hostname = option_string(options, "hostname");
	uint16_t port = (uint16_t)option_number(options, "port", 3389);
	uint8_t certificate[600];
	uint32_t error = ERR_SUCCESS;
	frdp_session_delegate delegate;

	set_status(session, STATUS_CONNECTING, 0);
	log_entry(LOG_INFO, "connecting to %s:%u", hostname ? hostname : "", port);
	if (option_number(options, "gatewayUsageMethod", GATEWAY_NEVER) != GATEWAY_NEVER)
		error = connect_gateway(session);
	if (!error && (is_blank(hostname) || strlen(hostname) > 255))
		error = ERR_TRANSPORT_FAILED;
	if (!error && !option_bool(options, "enableTLSEncryption", 1) && !option_bool(options, "enableNLA", 1) && !option_bool(options, "enableAADSecurity", 0))
		error = ERR_SECURITY_NEGOTIATION_FAILED;
	if (!error && get_delegate(session, &delegate) && delegate.verify_x509_certificate) {
		size_t length = make_certificate(hostname, port, certificate);
		log_entry(LOG_DEBUG, "verifying the certificate of %s (%zu bytes)", hostname, length);
		if (!delegate.verify_x509_certificate(session->context, hostname, port, certificate, (uint32_t)length))
			error = ERR_CERTIFICATE_DISTRUSTED;
	}
	if (!error && aborted(session))
		error = ERR_CONNECT_CANCELLED;
	session->username = option_string(options, "username");
	session->domain = option_string(options, "domain");
	session->password = option_string(options, "password");
	if (!error && option_bool(options, "enableAADSecurity", 0))
		error = request_access_token(session, hostname);
	else if (!error && option_bool(options, "authenticateWithSmartCard", 0))
		error = choose_smart_card(session);
	else if (!error && (is_blank(session->username) || is_blank(session->password)))
		error = authenticate(session, AUTH_CREDENTIALS, &session->username, &session->domain, &session->password);
	free(hostname);
	if (error)
		return error;

	pthread_mutex_lock(&session->lock);
	session->width = (uint32_t)option_number(options, "screenWidth", 1024);
	session->height = (uint32_t)option_number(options, "screenHeight", 768);
	pthread_mutex_unlock(&session->lock);
	if (!present_screen(session, 0))
		return ERR_INSUFFICIENT_MEMORY;
	set_status(session, STATUS_CONNECTED, 0);
	CALLBACK(session, set_default_cursor);
	set_cursor(session);
	pthread_mutex_lock(&session->lock);
	session->display_ready = session->status == STATUS_CONNECTED;
	pthread_mutex_unlock(&session->lock);
	CALLBACK(session, did_initialize_display_channel);
	return ERR_SUCCESS;
}

/* Returns 0 when the session cannot go on. */
static int process(frdp_session *session, work *item)
{
	switch (item->kind) {
	case WORK_KEY_DOWN: key_down(session, item->code, item->text); break;
	case WORK_KEY_UP: key_up(session, item->code); break;
	case WORK_SCAN_DOWN: scan_code(session, item->code, (int)item->flag, 1); break;
	case WORK_SCAN_UP: scan_code(session, item->code, (int)item->flag, 0); break;
	case WORK_MODIFIERS: set_modifiers(session, item->flags); break;
	case WORK_TEXT: type_text(session, item->text); break;
	case WORK_MOUSE_DOWN:
		session->buttons |= 1 << item->code;
		mouse_draw(session, item->x, item->y);
		break;
	case WORK_MOUSE_UP: session->buttons &= ~(1 << item->code); break;
	case WORK_MOUSE_MOVE:
		if (session->buttons)
			mouse_draw(session, item->x, item->y);
		break;
	case WORK_SCROLL: scroll_pad(session, item->delta_y, (int)item->flag); break;
	case WORK_CLIPBOARD_TEXT:
		free(session->clipboard_text), free(session->clipboard_bmp);
		session->clipboard_text = item->text, session->clipboard_bmp = NULL, item->text = NULL;
		break;
	case WORK_CLIPBOARD_BMP:
		free(session->clipboard_text), free(session->clipboard_bmp);
		session->clipboard_text = NULL, session->clipboard_bmp = item->data, session->clipboard_bmp_length = item->length, item->data = NULL;
		break;
	case WORK_DISPLAY:
		pthread_mutex_lock(&session->lock);
		session->width = item->width, session->height = item->height;
		session->desktop_scale = item->flag, session->device_scale = item->code;
		pthread_mutex_unlock(&session->lock);
		log_entry(LOG_DEBUG, "remote display %ux%u at %u%%", item->width, item->height, item->flag);
		return present_screen(session, 1);
	case WORK_REDRAW:
		pthread_mutex_lock(&session->lock);
		session->desktop_scale = item->flag;
		pthread_mutex_unlock(&session->lock);
		draw_all(session);
		CALLBACK(session, did_change_screen_size, session->width, session->height);
		report_region(session, screen_area(session));
		break;
	}
	return 1;
}

static void free_work(work *item)
{
	free(item->text);
	free(item->data);
	free(item);
}

static work *next_work(frdp_session *session)
{
	pthread_mutex_lock(&session->lock);
	while (!session->head && !session->stop)
		pthread_cond_wait(&session->changed, &session->lock);
	work *item = session->stop ? NULL : session->head;
	if (item && !(session->head = item->next))
		session->tail = NULL;
	pthread_mutex_unlock(&session->lock);
	return item;
}

static void drain(frdp_session *session)
{
	pthread_mutex_lock(&session->lock);
	while (session->head) {
		work *item = session->head;
		session->head = item->next;
		free_work(item);
	}
	session->tail = NULL;
	pthread_mutex_unlock(&session->lock);
}

static void *engine_main(void *argument)
{
	frdp_session *session = argument;
	uint32_t error = connect_sequence(session);
	if (error)
		log_entry(LOG_ERROR, "the connection failed: error 0x%08X", error);
	else {
		work *item;
		error = ERR_LOGOFF_BY_USER;
		while ((item = next_work(session)) && item->kind != WORK_DISCONNECT && !aborted(session)) {
			int going_on = process(session, item);
			free_work(item);
			if (!going_on) {
				error = ERR_INSUFFICIENT_MEMORY;
				break;
			}
		}
		if (item && error == ERR_LOGOFF_BY_USER)
			free_work(item);
		set_status(session, STATUS_DISCONNECTING, 0);
	}
	release_pixels(session);
	drain(session);
	free(session->username), free(session->domain), free(session->password), free(session->text);
	session->username = session->domain = session->password = session->text = NULL;
	session->scroll = session->buttons = session->shift_held = session->ctrl_held = 0;
	session->remote_modifiers = 0;
	set_status(session, STATUS_DISCONNECTED, error);
	return NULL;
}

EXPORT frdp_session *frdp_session_create_with_pixel_data_allocator(frdp_options *options, void *context, frdp_pixel_data_allocator *allocator)
{
	frdp_session *session = options ? calloc(1, sizeof(*session)) : NULL;
	if (!session || !(session->options = frdp_options_create_with_json(options->json))) {
		free(session);
		return NULL;
	}
	pthread_mutex_init(&session->lock, NULL);
	pthread_cond_init(&session->changed, NULL);
	session->context = context;
	session->allocator = allocator;
	session->width = (uint32_t)option_number(options, "screenWidth", 1024);
	session->height = (uint32_t)option_number(options, "screenHeight", 768);
	session->desktop_scale = (uint32_t)(option_number(options, "scaleFactor", 1.0) * 100 + 0.5);
	session->device_scale = 100;
	session->rgbx = option_number(options, "pixelFormat", PIXEL_FORMAT_BGRX32) == PIXEL_FORMAT_RGBX32;
	if (session->desktop_scale < 100 || session->desktop_scale > 300)
		session->desktop_scale = 100;
	session->requested_scale = session->desktop_scale;
	return session;
}

EXPORT frdp_session *frdp_session_create(frdp_options *options, void *context)
{
	return frdp_session_create_with_pixel_data_allocator(options, context, NULL);
}

EXPORT void frdp_session_destroy(frdp_session *session)
{
	if (!session)
		return;
	pthread_mutex_lock(&session->lock);
	session->stop = 1;
	session->has_delegate = 0;
	pthread_cond_broadcast(&session->changed);
	pthread_mutex_unlock(&session->lock);
	if (session->thread_started) {
		if (pthread_equal(session->thread, pthread_self()))
			pthread_detach(session->thread);
		else
			pthread_join(session->thread, NULL);
	}
	release_pixels(session);
	drain(session);
	free(session->clipboard_text);
	free(session->clipboard_bmp);
	frdp_options_destroy(session->options);
	pthread_cond_destroy(&session->changed);
	pthread_mutex_destroy(&session->lock);
	free(session);
}

EXPORT void *frdp_session_context_get(frdp_session *session) { return session->context; }

EXPORT frdp_options *frdp_session_options_get_copy(frdp_session *session) { return frdp_options_create_with_json(session->options->json); }

EXPORT int frdp_session_status_get(frdp_session *session) { return (int)locked_value(session, (uint32_t *)&session->status); }
EXPORT uint32_t frdp_session_screen_width_get(frdp_session *session) { return locked_value(session, &session->width); }
EXPORT uint32_t frdp_session_screen_height_get(frdp_session *session) { return locked_value(session, &session->height); }
EXPORT uint32_t frdp_session_desktop_scale_factor_get(frdp_session *session) { return locked_value(session, &session->desktop_scale); }
EXPORT uint32_t frdp_session_device_scale_factor_get(frdp_session *session) { return locked_value(session, &session->device_scale); }
EXPORT uint8_t frdp_session_supports_setting_remote_display_size_get(frdp_session *session) { return locked_value(session, (uint32_t *)&session->display_ready) != 0; }

EXPORT uint8_t frdp_session_can_zoom_in_remote_display_get(frdp_session *session)
{
	pthread_mutex_lock(&session->lock);
	uint8_t result = session->display_ready && session->requested_scale + 25 <= 300;
	pthread_mutex_unlock(&session->lock);
	return result;
}

EXPORT uint8_t frdp_session_can_zoom_out_remote_display_get(frdp_session *session)
{
	pthread_mutex_lock(&session->lock);
	uint8_t result = session->display_ready && session->requested_scale >= 125;
	pthread_mutex_unlock(&session->lock);
	return result;
}

EXPORT void frdp_session_delegate_set(frdp_session *session, frdp_session_delegate *delegate)
{
	pthread_mutex_lock(&session->lock);
	session->has_delegate = delegate != NULL;
	if (delegate)
		session->callbacks = *delegate;
	pthread_mutex_unlock(&session->lock);
}

EXPORT void frdp_session_connect(frdp_session *session)
{
	pthread_mutex_lock(&session->lock);
	int busy = session->thread_started && session->status != STATUS_DISCONNECTED;
	pthread_mutex_unlock(&session->lock);
	if (busy)
		return;
	if (session->thread_started)
		pthread_join(session->thread, NULL);
	pthread_mutex_lock(&session->lock);
	session->disconnect_requested = 0;
	session->status = STATUS_CONNECTING;
	session->thread_started = pthread_create(&session->thread, NULL, engine_main, session) == 0;
	if (!session->thread_started)
		session->status = STATUS_DISCONNECTED;
	pthread_mutex_unlock(&session->lock);
}

/* Queues work for the engine thread; input is dropped unless connected, and in a Remote Assistance
 * session unless control was taken. */
static void enqueue(frdp_session *session, work item, int is_input)
{
	work *queued = malloc(sizeof(work));
	pthread_mutex_lock(&session->lock);
	int accepted = queued && session->thread_started && !session->stop &&
		(item.kind == WORK_DISCONNECT ? session->status != STATUS_DISCONNECTED : session->status == STATUS_CONNECTED) &&
		(!is_input || session->remote_control || !option_bool(session->options, "isRemoteAssistance", 0));
	if (accepted) {
		*queued = item;
		queued->next = NULL;
		if (session->tail)
			session->tail->next = queued;
		else
			session->head = queued;
		session->tail = queued;
		if (item.kind == WORK_DISCONNECT)
			session->disconnect_requested = 1;
		pthread_cond_broadcast(&session->changed);
	}
	pthread_mutex_unlock(&session->lock);
	if (!accepted) {
		free(queued);
		free(item.text);
		free(item.data);
	}
}

EXPORT void frdp_session_disconnect(frdp_session *session) { enqueue(session, (work){ .kind = WORK_DISCONNECT }, 0); }

EXPORT void frdp_session_set_remote_display(frdp_session *session, uint32_t width, uint32_t height, uint32_t desktop_scale, uint32_t device_scale)
{
	/* The display control channel takes 200-8192 pixels and 100-500% scales. */
	width = width < 200 ? 200 : width > 8192 ? 8192 : width;
	height = height < 200 ? 200 : height > 8192 ? 8192 : height;
	desktop_scale = desktop_scale < 100 ? 100 : desktop_scale > 300 ? 300 : desktop_scale;
	device_scale = device_scale < 100 ? 100 : device_scale > 500 ? 500 : device_scale;
	if (!frdp_session_supports_setting_remote_display_size_get(session))
		return;
	pthread_mutex_lock(&session->lock);
	session->requested_scale = desktop_scale;
	pthread_mutex_unlock(&session->lock);
	enqueue(session, (work){ .kind = WORK_DISPLAY, .width = width, .height = height, .flag = desktop_scale, .code = device_scale }, 0);
}

static void zoom(frdp_session *session, int step)
{
	pthread_mutex_lock(&session->lock);
	int possible = session->display_ready && session->requested_scale + step >= 100 && session->requested_scale + step <= 300;
	if (possible)
		session->requested_scale += step;
	uint32_t scale = session->requested_scale;
	pthread_mutex_unlock(&session->lock);
	if (possible)
		enqueue(session, (work){ .kind = WORK_REDRAW, .flag = scale }, 0);
}

EXPORT void frdp_session_zoom_in_remote_display(frdp_session *session) { zoom(session, 25); }
EXPORT void frdp_session_zoom_out_remote_display(frdp_session *session) { zoom(session, -25); }

EXPORT void frdp_session_toggle_remote_assistance_control(frdp_session *session)
{
	pthread_mutex_lock(&session->lock);
	session->remote_control = !session->remote_control;
	pthread_mutex_unlock(&session->lock);
}

EXPORT void frdp_session_keydown_send(frdp_session *session, uint16_t keycode, const char *characters)
{
	enqueue(session, (work){ .kind = WORK_KEY_DOWN, .code = keycode, .text = copy_string(characters) }, 1);
}

EXPORT void frdp_session_keyup_send(frdp_session *session, uint16_t keycode, const char *characters)
{
	(void)characters;
	enqueue(session, (work){ .kind = WORK_KEY_UP, .code = keycode }, 1);
}

EXPORT void frdp_session_scan_code_down_send(frdp_session *session, uint16_t scan_code, uint8_t is_extended, uint8_t is_repeat)
{
	(void)is_repeat; /* a repeat types again, as a held key does */
	enqueue(session, (work){ .kind = WORK_SCAN_DOWN, .code = scan_code, .flag = is_extended }, 1);
}

EXPORT void frdp_session_scan_code_up_send(frdp_session *session, uint16_t scan_code, uint8_t is_extended)
{
	enqueue(session, (work){ .kind = WORK_SCAN_UP, .code = scan_code, .flag = is_extended }, 1);
}

EXPORT void frdp_session_keymodifiers_send(frdp_session *session, uint64_t flags) { enqueue(session, (work){ .kind = WORK_MODIFIERS, .flags = flags }, 1); }

EXPORT void frdp_session_unicode_characters_send(frdp_session *session, const char *characters)
{
	if (!is_blank(characters))
		enqueue(session, (work){ .kind = WORK_TEXT, .text = copy_string(characters) }, 1);
}

EXPORT void frdp_session_mouse_button_down_send(frdp_session *session, double x, double y, uint32_t button)
{
	if (button < 3)
		enqueue(session, (work){ .kind = WORK_MOUSE_DOWN, .x = x, .y = y, .code = button }, 1);
}

EXPORT void frdp_session_mouse_button_up_send(frdp_session *session, double x, double y, uint32_t button)
{
	if (button < 3)
		enqueue(session, (work){ .kind = WORK_MOUSE_UP, .x = x, .y = y, .code = button }, 1);
}

EXPORT void frdp_session_mouse_move_send(frdp_session *session, double x, double y) { enqueue(session, (work){ .kind = WORK_MOUSE_MOVE, .x = x, .y = y }, 1); }

EXPORT void frdp_session_mouse_scroll_send(frdp_session *session, double x, double y, double delta_x, double delta_y, uint8_t precise)
{
	enqueue(session, (work){ .kind = WORK_SCROLL, .x = x, .y = y, .delta_x = delta_x, .delta_y = delta_y, .flag = precise }, 1);
}

EXPORT void frdp_session_send_string_to_clipboard(frdp_session *session, const char *value)
{
	if (option_bool(session->options, "redirectClipboard", 1))
		enqueue(session, (work){ .kind = WORK_CLIPBOARD_TEXT, .text = copy_string(value ? value : "") }, 1);
}

EXPORT void frdp_session_send_bmp_image_to_clipboard(frdp_session *session, const void *data, uint32_t length)
{
	uint8_t *copy = length ? malloc(length) : NULL;
	if (!copy || !option_bool(session->options, "redirectClipboard", 1)) {
		free(copy);
		return;
	}
	memcpy(copy, data, length);
	enqueue(session, (work){ .kind = WORK_CLIPBOARD_BMP, .data = copy, .length = length }, 1);
}

/* ---- access token requests ---- */

EXPORT int frdp_access_token_request_type_get(frdp_access_token_request *request) { return request->type; }

EXPORT char *frdp_access_token_request_authentication_url_get_copy(frdp_access_token_request *request, uint8_t enable_web_authn)
{
	char *scope = url_encode(request->scope), *url = scope ? malloc(strlen(scope) + strlen(request->req_cnf) + 128) : NULL;
	if (url)
		sprintf(url, "https://login.invalid/authorize?client_id=stand-in&response_type=code&scope=%s&req_cnf=%s&webauthn=%d", scope, request->req_cnf, enable_web_authn ? 1 : 0);
	free(scope);
	return url;
}

EXPORT char *frdp_access_token_request_scope_get_copy(frdp_access_token_request *request) { return copy_string(request->scope); }
EXPORT char *frdp_access_token_request_req_cnf_get_copy(frdp_access_token_request *request) { return copy_string(request->req_cnf); }

static void answer_request(frdp_access_token_request *request, int state, const char *result)
{
	pthread_mutex_lock(&request->session->lock);
	if (request->state == 0) {
		request->state = state;
		request->result = copy_string(result);
	}
	pthread_cond_broadcast(&request->session->changed);
	pthread_mutex_unlock(&request->session->lock);
}

EXPORT void frdp_access_token_request_provide_redirect_url(frdp_access_token_request *request, const char *url) { answer_request(request, 2, url); }
EXPORT void frdp_access_token_request_succeed_with_token(frdp_access_token_request *request, const char *token) { answer_request(request, 1, token); }
EXPORT void frdp_access_token_request_fail(frdp_access_token_request *request) { answer_request(request, 3, NULL); }
