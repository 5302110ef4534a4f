/*
 * Stand-in for tts_engine.dll, the native offline speech engine that nivonatts wraps
 * (QUAROTOCore.cs declares its 26 entry points; wrappers.cs reads its structs).
 * The engine's licence stays in force: tts_load_certificate and tts_load_certificate_file always
 * refuse with TTS_STATUS_INVALID_CERTIFICATE. Behind it, an instance made without a certificate
 * loads a voice from its two files, and a streamer gives silence with a WORD mark for each word
 * of the input (SSML tags skipped, offsets in bytes of the text passed).
 * Plain C, built by scripts/test.sh with gcc -shared -fPIC; status numbers as in api.cs.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>
#include <stdint.h>

#define TTS_STATUS_OK 0
#define TTS_STATUS_INVALID_CERTIFICATE 1
#define TTS_STATUS_LOAD_VOICE_ERROR 4
#define TTS_STATUS_FORMAT_ERROR 5
#define TTS_STATUS_RANGE_ERROR 0x10005
#define TTS_STATUS_INVALID_ARGUMENT 0x10007
#define TTS_MARK_WORD 1
#define TTS_INPUT_WARNING_XML 8
#define SAMPLE_RATE 22050
#define MAX_PARAMS 16
#define MAX_PLS 16

typedef struct { void *internals; } tts_instance;
typedef struct { const char *name, *language, *lang_codes, *gender, *lector, *version, *vox_internals, *vox_data; } tts_voice_lib;
typedef struct { char *rule, *change_with; void *rule_data, *extra; char *dict_id; } tts_dict_entry;
/* The public part of a voice comes first, as tts_voice_core reads it. */
typedef struct {
	tts_instance *tts; tts_voice_lib *voice; char *vox_name; int sample_rate;
	tts_dict_entry **dict; void *voice_feats, *voice_specific;
	tts_voice_lib lib; int num_entries, cap_entries;
	char *param_names[MAX_PARAMS]; intptr_t param_values[MAX_PARAMS]; int pls[MAX_PLS];
} tts_voice;
typedef struct { int type; char *name; unsigned start_text_offset, end_text_offset, sample_offset; } tts_mark;
typedef struct { int sample_rate; unsigned num_samples; short *samples; unsigned num_marks; tts_mark *marks; void *data; } tts_wave;
typedef struct { unsigned start, end; long sample; } word;
typedef struct { tts_voice *voice; void *data; char *text; word *words; int num_words; long total, pos; int warned; } tts_streamer;

static __thread int err_no;
static __thread char err_msg[512];

static void *fail(int status, const char *msg, const char *arg)
{
	err_no = status;
	snprintf(err_msg, sizeof err_msg, "%s%s", msg, arg ? arg : "");
	return NULL;
}

static void ok(void) { err_no = TTS_STATUS_OK; err_msg[0] = 0; }

int tts_errno(void) { return err_no; }
const char *tts_errmsg(void) { return err_msg; }
const char *tts_vendor_tag(void) { return "tts_engine stand-in 1.0"; }

tts_instance *tts_create(void)
{
	ok();
	return calloc(1, sizeof(tts_instance));
}

int tts_destroy(tts_instance *tts)
{
	free(tts);
	return 1;
}

void *tts_load_certificate(tts_instance *tts, const char *certificate_text)
{
	return fail(TTS_STATUS_INVALID_CERTIFICATE, "Certificate refused: this engine is not licensed here", NULL);
}

void *tts_load_certificate_file(tts_instance *tts, const char *filename)
{
	return fail(TTS_STATUS_INVALID_CERTIFICATE, "Certificate refused: this engine is not licensed here: ", filename);
}

const char *tts_certificate_get(tts_instance *tts, const char *param_name)
{
	return fail(TTS_STATUS_INVALID_CERTIFICATE, "No certificate loaded", NULL);
}

static int readable(const char *path)
{
	FILE *f = path ? fopen(path, "rb") : NULL;
	if (f) fclose(f);
	return f != NULL;
}

tts_voice *tts_load_voice(tts_instance *tts, const char *lib_path, const char *vox_path)
{
	if (!tts) return fail(TTS_STATUS_INVALID_ARGUMENT, "No engine instance", NULL);
	if (!readable(lib_path)) return fail(TTS_STATUS_LOAD_VOICE_ERROR, "Cannot open voice library: ", lib_path);
	if (!readable(vox_path)) return fail(TTS_STATUS_LOAD_VOICE_ERROR, "Cannot open voice data: ", vox_path);
	tts_voice *v = calloc(1, sizeof(tts_voice));
	const char *base = strrchr(vox_path, '/');
	v->tts = tts;
	v->voice = &v->lib;
	v->vox_name = strdup(base ? base + 1 : vox_path);
	v->sample_rate = SAMPLE_RATE;
	v->lib.name = v->vox_name;
	v->lib.language = v->lib.lang_codes = v->lib.gender = v->lib.lector = v->lib.version = v->lib.vox_internals = v->lib.vox_data = "";
	ok();
	return v;
}

void tts_dict_cleanup(tts_voice *v)
{
	if (!v) return;
	for (int i = 0; i < v->num_entries; i++) {
		free(v->dict[i]->rule); free(v->dict[i]->change_with); free(v->dict[i]->dict_id); free(v->dict[i]);
	}
	v->num_entries = 0;
}

int tts_unload_voice(tts_voice *v)
{
	if (!v) { fail(TTS_STATUS_INVALID_ARGUMENT, "No voice", NULL); return 0; }
	tts_dict_cleanup(v);
	for (int i = 0; i < MAX_PARAMS; i++) free(v->param_names[i]);
	free(v->dict); free(v->vox_name); free(v);
	ok();
	return 1;
}

/* "get:<name>" or "set:<name>": integer parameters held in the pointer-sized slot. */
int tts_voice_param(tts_voice *v, const char *command, intptr_t *io_val)
{
	if (!v || !command || (strncmp(command, "get:", 4) && strncmp(command, "set:", 4))) {
		fail(TTS_STATUS_INVALID_ARGUMENT, "Invalid parameter command: ", command);
		return 0;
	}
	int i, free_slot = -1;
	for (i = 0; i < MAX_PARAMS; i++) {
		if (v->param_names[i] && !strcmp(v->param_names[i], command + 4)) break;
		if (!v->param_names[i] && free_slot < 0) free_slot = i;
	}
	if (command[0] == 'g') {
		if (i == MAX_PARAMS) { fail(TTS_STATUS_INVALID_ARGUMENT, "Unknown parameter: ", command + 4); return 0; }
		*io_val = v->param_values[i];
	} else {
		if (i == MAX_PARAMS && free_slot < 0) { fail(TTS_STATUS_RANGE_ERROR, "Too many parameters", NULL); return 0; }
		if (i == MAX_PARAMS) v->param_names[i = free_slot] = strdup(command + 4);
		v->param_values[i] = *io_val;
	}
	ok();
	return 1;
}

/* Returns the number of entries after the insert. */
int tts_dict_insert(tts_voice *v, const char *rule, const char *change_with, int index)
{
	if (!v || !rule || !change_with) { fail(TTS_STATUS_INVALID_ARGUMENT, "Invalid dictionary entry", NULL); return -1; }
	if (index < 0 || index > v->num_entries) index = v->num_entries;
	if (v->num_entries == v->cap_entries) {
		v->cap_entries = v->cap_entries * 2 + 8;
		v->dict = realloc(v->dict, v->cap_entries * sizeof(tts_dict_entry *));
	}
	tts_dict_entry *e = calloc(1, sizeof(tts_dict_entry));
	e->rule = strdup(rule);
	e->change_with = strdup(change_with);
	e->dict_id = strdup("");
	memmove(v->dict + index + 1, v->dict + index, (v->num_entries - index) * sizeof(tts_dict_entry *));
	v->dict[index] = e;
	ok();
	return ++v->num_entries;
}

int tts_dict_num_entries(tts_voice *v)
{
	return v ? v->num_entries : -1;
}

/* Dictionary files hold one "rule<TAB>replacement" a line. */
int tts_dict_load(tts_voice *v, const char *filename)
{
	FILE *f = v && filename ? fopen(filename, "r") : NULL;
	if (!f) { fail(TTS_STATUS_INVALID_ARGUMENT, "Cannot open dictionary: ", filename); return -1; }
	char line[4096];
	int n = 0;
	while (fgets(line, sizeof line, f)) {
		line[strcspn(line, "\r\n")] = 0;
		char *tab = strchr(line, '\t');
		if (!tab) { fclose(f); fail(TTS_STATUS_FORMAT_ERROR, "Dictionary line without a tab: ", line); return -1; }
		*tab = 0;
		tts_dict_insert(v, line, tab + 1, -1);
		n++;
	}
	fclose(f);
	return n;
}

int tts_dict_save(tts_voice *v, const char *filename, const char *dict_id)
{
	FILE *f = v && filename ? fopen(filename, "w") : NULL;
	if (!f) { fail(TTS_STATUS_INVALID_ARGUMENT, "Cannot write dictionary: ", filename); return -1; }
	for (int i = 0; i < v->num_entries; i++)
		fprintf(f, "%s\t%s\n", v->dict[i]->rule, v->dict[i]->change_with);
	fclose(f);
	ok();
	return 1;
}

int tts_pls_load(tts_voice *v, const char *filename)
{
	if (!v || !readable(filename)) { fail(TTS_STATUS_INVALID_ARGUMENT, "Cannot open lexicon: ", filename); return -1; }
	for (int i = 0; i < MAX_PLS; i++)
		if (!v->pls[i]) { v->pls[i] = 1; ok(); return i; }
	fail(TTS_STATUS_RANGE_ERROR, "Too many lexicons", NULL);
	return -1;
}

int tts_pls_unload(tts_voice *v, int id)
{
	if (!v || id < 0 || id >= MAX_PLS || !v->pls[id]) { fail(TTS_STATUS_RANGE_ERROR, "No such lexicon", NULL); return 0; }
	v->pls[id] = 0;
	return 1;
}

static int word_start(unsigned char c) { return isalnum(c) || c >= 0x80; }
static int word_byte(unsigned char c) { return word_start(c) || c == '\'' || c == '-'; }

/* Each word lasts 50 ms per byte and is followed by 100 ms, at the prosody rate of the SSML. */
tts_streamer *tts_streamer_start(tts_voice *v, const char *text, float speed)
{
	if (!v || !text) return fail(TTS_STATUS_INVALID_ARGUMENT, "No voice or text", NULL);
	tts_streamer *st = calloc(1, sizeof(tts_streamer));
	size_t len = strlen(text);
	st->voice = v;
	st->text = strdup(text);
	st->words = calloc(len / 2 + 1, sizeof(word));
	double scale = speed > 0 ? 1.0 / speed : 1.0;
	long sample = 0;
	for (size_t i = 0; i < len;) {
		if (text[i] == '<') {
			const char *rate = strstr(text + i, "rate=\"");
			const char *close = strchr(text + i, '>');
			if (!strncmp(text + i, "<prosody", 8) && rate && (!close || rate < close) && atoi(rate + 6) > 0)
				scale = 100.0 / atoi(rate + 6) / (speed > 0 ? speed : 1.0);
			i = close ? (size_t)(close - text) + 1 : len;
		} else if (text[i] == '&') {
			const char *semi = strchr(text + i, ';');
			i = semi ? (size_t)(semi - text) + 1 : i + 1;
		} else if (word_start(text[i])) {
			word *w = &st->words[st->num_words++];
			w->start = i;
			while (i < len && word_byte(text[i])) i++;
			w->end = i;
			w->sample = sample;
			sample += (long)(((w->end - w->start) * SAMPLE_RATE / 20 + SAMPLE_RATE / 10) * scale);
		} else
			i++;
	}
	st->total = sample;
	ok();
	return st;
}

int tts_streamer_add_voice(tts_streamer *st, tts_voice *v)
{
	if (!st || !v) { fail(TTS_STATUS_INVALID_ARGUMENT, "No streamer or voice", NULL); return 0; }
	ok();
	return 1;
}

/* Up to num_samples samples with the marks of the words starting in them, offsets relative to
 * this chunk; NULL with status OK at the end. */
tts_wave *tts_streamer_synth(tts_streamer *st, int num_samples)
{
	if (!st || num_samples <= 0) return fail(TTS_STATUS_RANGE_ERROR, "Invalid number of samples", NULL);
	ok();
	if (st->pos >= st->total) return NULL;
	long n = st->total - st->pos < num_samples ? st->total - st->pos : num_samples;
	tts_wave *w = calloc(1, sizeof(tts_wave));
	w->sample_rate = SAMPLE_RATE;
	w->num_samples = n;
	w->samples = calloc(n, sizeof(short));
	w->marks = calloc(st->num_words + 1, sizeof(tts_mark));
	for (int i = 0; i < st->num_words; i++) {
		word *wd = &st->words[i];
		if (wd->sample < st->pos || wd->sample >= st->pos + n) continue;
		tts_mark *m = &w->marks[w->num_marks++];
		m->type = TTS_MARK_WORD;
		m->name = strndup(st->text + wd->start, wd->end - wd->start);
		m->start_text_offset = wd->start;
		m->end_text_offset = wd->end;
		m->sample_offset = wd->sample - st->pos;
	}
	st->pos += n;
	return w;
}

void tts_wave_delete(tts_wave *w)
{
	if (!w) return;
	for (unsigned i = 0; i < w->num_marks; i++) free(w->marks[i].name);
	free(w->marks); free(w->samples); free(w);
}

int tts_streamer_synth0(tts_streamer *st, short *samples, int num_samples)
{
	if (!st || !samples || num_samples <= 0) { fail(TTS_STATUS_RANGE_ERROR, "Invalid number of samples", NULL); return -1; }
	long n = st->total - st->pos < num_samples ? st->total - st->pos : num_samples;
	memset(samples, 0, n * sizeof(short));
	st->pos += n;
	ok();
	return n;
}

/* Skips length milliseconds and returns the number of samples skipped. */
int tts_streamer_jump(tts_streamer *st, int length)
{
	if (!st || length < 0) { fail(TTS_STATUS_RANGE_ERROR, "Invalid jump", NULL); return 0; }
	long n = (long)length * SAMPLE_RATE / 1000;
	if (n > st->total - st->pos) n = st->total - st->pos;
	st->pos += n;
	ok();
	return n;
}

int tts_streamer_stop(tts_streamer *st)
{
	if (!st) { fail(TTS_STATUS_INVALID_ARGUMENT, "No streamer", NULL); return 0; }
	free(st->text); free(st->words); free(st);
	ok();
	return 1;
}

/* One warning for an unclosed tag at the end of the text, then 0 for none left. */
int tts_get_input_warning(tts_streamer *st, int *byte_offset, int *line, const char **msg)
{
	if (!st || st->warned) return 0;
	st->warned = 1;
	const char *lt = strrchr(st->text, '<');
	if (!lt || strchr(lt, '>')) return 0;
	*byte_offset = lt - st->text;
	*line = 1;
	for (const char *p = st->text; p < lt; p++) *line += *p == '\n';
	*msg = "Unclosed tag";
	return TTS_INPUT_WARNING_XML;
}
