/*
 * Stand-in for Lib\nlp.dll, the native language engine that NlpManager (AppWriter/NLP)
 * calls: sentences, SSML with replacements, marks mapped back to the text, and word and glossary
 * predictions. Text comes in as zero-terminated UTF-8; results go out as UTF-8 JSON that the
 * caller hands back to Free.
 * - ParseText: the sentences cover the text exactly (trailing spaces included), so their offsets
 *   follow from their lengths. A sentence ends after . ! ? (not after a loaded abbreviation) or
 *   a line break.
 * - GenerateSsml: originalIndices has one entry per byte of the SSML (the engine's mark offsets
 *   count bytes): the index in the input (UTF-16 units) the byte comes from, -1 for markup.
 * - GetPredictions: <dataPath>/<locale>/dictionary.dat holds one word a line.
 * Plain C, built by scripts/test.sh with gcc -shared -fPIC.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>
#include <strings.h>

#define MAX_PREDICTIONS 10
#define MAX_GLOSSARY_PREDICTIONS 50

typedef struct { char *p; size_t n, cap; } buf;

static void put(buf *b, const char *s, size_t n)
{
	if (b->n + n + 1 > b->cap) {
		b->cap = (b->n + n + 1) * 2;
		b->p = realloc(b->p, b->cap);
	}
	memcpy(b->p + b->n, s, n);
	b->n += n;
	b->p[b->n] = 0;
}

static void puts_(buf *b, const char *s) { put(b, s, strlen(s)); }

static void put_json(buf *b, const char *s, size_t n)
{
	char esc[8];
	put(b, "\"", 1);
	for (size_t i = 0; i < n; i++) {
		unsigned char c = s[i];
		if (c == '"' || c == '\\') { esc[0] = '\\'; esc[1] = c; put(b, esc, 2); }
		else if (c < 0x20) { snprintf(esc, sizeof esc, "\\u%04x", c); put(b, esc, 6); }
		else put(b, (const char *)&c, 1);
	}
	put(b, "\"", 1);
}

static char *done(buf *b)
{
	if (!b->p) puts_(b, "");
	return b->p;
}

void Free(void *p) { free(p); }

/* Abbreviations: one a line, compared without case and without a final dot. */
static char *abbreviations;

void LoadAbbreviations(const char *list)
{
	free(abbreviations);
	abbreviations = strdup(list ? list : "");
}

void FreeAbbreviations(void)
{
	free(abbreviations);
	abbreviations = NULL;
}

static int is_abbreviation(const char *w, size_t n)
{
	for (const char *a = abbreviations; a && *a;) {
		size_t len = strcspn(a, "\n");
		size_t m = len && a[len - 1] == '.' ? len - 1 : len;
		if (m == n && m && !strncasecmp(a, w, n)) return 1;
		a += len + (a[len] == '\n');
	}
	return 0;
}

/* Word characters as PredictionResult.LastWord counts them. */
static int word_char(unsigned char c) { return isalnum(c) || c >= 0x80 || (c && strchr("-'*?#_", c)); }

char *ParseText(const char *text)
{
	buf b = {0};
	size_t len = strlen(text), start = 0;
	int ends = 0;
	puts_(&b, "{\"sentences\":[");
	for (size_t i = 0; i < len; i++) {
		int end = text[i] == '\n';
		if (strchr(".!?", text[i]) && (i + 1 == len || strchr(" \t\r\n\"')]", text[i + 1]))) {
			size_t w = i;
			while (w > start && !isspace((unsigned char)text[w - 1])) w--;
			end = text[i] != '.' || !is_abbreviation(text + w, i - w);
		}
		ends = end;
		if (!end) continue;
		while (i + 1 < len && strchr("\"')]", text[i + 1])) i++;
		while (i + 1 < len && isspace((unsigned char)text[i + 1])) i++;
		if (start) puts_(&b, ",");
		put_json(&b, text + start, i + 1 - start);
		start = i + 1;
	}
	if (start < len) {
		if (start) puts_(&b, ",");
		put_json(&b, text + start, len - start);
	}
	puts_(&b, ends ? "],\"lastCharEndsSentence\":true}" : "],\"lastCharEndsSentence\":false}");
	return done(&b);
}

/* SSML output with one original index per byte. */
typedef struct { buf ssml; int *idx; size_t cap; } out;

/* The first byte gets first, the others rest. */
static void emit(out *o, const char *s, size_t n, int first, int rest)
{
	if (o->ssml.n + n > o->cap) {
		o->cap = (o->ssml.n + n) * 2;
		o->idx = realloc(o->idx, o->cap * sizeof(int));
	}
	for (size_t i = 0; i < n; i++) o->idx[o->ssml.n + i] = i ? rest : first;
	put(&o->ssml, s, n);
}

static void emit_text(out *o, const char *s, size_t n, int first, int rest)
{
	for (size_t i = 0; i < n; i++) {
		const char *e = s[i] == '&' ? "&amp;" : s[i] == '<' ? "&lt;" : s[i] == '>' ? "&gt;" : s[i] == '"' ? "&quot;" : NULL;
		emit(o, e ? e : s + i, e ? strlen(e) : 1, i ? rest : first, rest);
	}
}

/* Length in bytes of the UTF-8 character starting with c. */
static int utf8_len(unsigned char c) { return c < 0xC0 ? 1 : c < 0xE0 ? 2 : c < 0xF0 ? 3 : 4; }

/* Copies n bytes of the input, each character with its own index; *pos counts UTF-16 units. */
static void emit_original(out *o, const char *s, size_t n, int *pos, int *last)
{
	for (size_t i = 0; i < n; i += utf8_len(s[i])) {
		*last = *pos;
		emit_text(o, s + i, utf8_len(s[i]), *pos, *pos);
		*pos += utf8_len(s[i]) == 4 ? 2 : 1;
	}
}

/* Replacement lines: search;replacement;type;caseSensitive;prependSpace;appendSpace, matched
 * exactly as given (the caller adds the case variants). Type 0 replaces the text, type 1 gives it
 * a phonetic transcription. The bytes of a replacement map to the first character of the
 * replaced text, after the first byte to its last. */
char *GenerateSsml(const char *text, int prosodyRate, const char *csvReplacements)
{
	out o = {{0}, 0, 0};
	char head[64];
	size_t len = strlen(text);
	int nrep = 0, pos = 0, last = 0;
	char **rep = NULL;
	for (const char *l = csvReplacements ? csvReplacements : ""; *l;) {
		size_t n = strcspn(l, "\n");
		char *line = strndup(l, n), *f[6] = {line};
		for (int k = 1; k < 6 && f[k - 1]; k++)
			if ((f[k] = strchr(f[k - 1], ';'))) *f[k]++ = 0;
		if (f[5] && *f[0]) {
			rep = realloc(rep, (nrep + 1) * sizeof f);
			memcpy(rep + nrep++ * 6, f, sizeof f);
		} else
			free(line);
		l += n + (l[n] == '\n');
	}
	snprintf(head, sizeof head, "<speak><prosody rate=\"%d%%\">", prosodyRate);
	emit(&o, head, strlen(head), -1, -1);
	for (size_t i = 0; i < len;) {
		int best = -1;
		size_t best_n = 0;
		for (int r = 0; r < nrep; r++) {
			const char *s = rep[r * 6];
			size_t n = strlen(s);
			if (n <= best_n || strncmp(text + i, s, n)) continue;
			if (word_char(s[0]) && i > 0 && word_char(text[i - 1])) continue;
			if (word_char(s[n - 1]) && word_char(text[i + n])) continue;
			best = r, best_n = n;
		}
		if (best < 0) {
			emit_original(&o, text + i, utf8_len(text[i]), &pos, &last);
			i += utf8_len(text[i]);
			continue;
		}
		char **f = rep + best * 6;
		int first = pos;
		if (*f[4] == '1') emit(&o, " ", 1, first, first);
		if (*f[2] == '1') {
			emit(&o, "<phoneme ph=\"", 13, -1, -1);
			emit_text(&o, f[1], strlen(f[1]), -1, -1);
			emit(&o, "\">", 2, -1, -1);
			emit_original(&o, text + i, best_n, &pos, &last);
			emit(&o, "</phoneme>", 10, -1, -1);
		} else {
			for (size_t k = 0; k < best_n; k += utf8_len(text[i + k]))
				last = pos, pos += utf8_len(text[i + k]) == 4 ? 2 : 1;
			emit_text(&o, f[1], strlen(f[1]), first, last);
		}
		if (*f[5] == '1') emit(&o, " ", 1, last, last);
		i += best_n;
	}
	emit(&o, "</prosody></speak>", 18, -1, -1);
	buf b = {0};
	puts_(&b, "{\"ssml\":");
	put_json(&b, o.ssml.p, o.ssml.n);
	puts_(&b, ",\"originalIndices\":[");
	for (size_t i = 0; i < o.ssml.n; i++) {
		char num[16];
		snprintf(num, sizeof num, i ? ",%d" : "%d", o.idx[i]);
		puts_(&b, num);
	}
	puts_(&b, "]}");
	for (int r = 0; r < nrep; r++) free(rep[r * 6]);
	free(rep); free(o.idx); free(o.ssml.p);
	return done(&b);
}

/* A number as the caller wrote it (invariant culture), or 0. */
static const char *number(const char *s)
{
	return *s && strlen(s) < 32 && strspn(s, "0123456789.eE+-") == strlen(s) ? s : "0";
}

/* Marks are "textIndex;textLength;audioTime;audioDuration" lines in SSML bytes; the times are
 * passed through as written. */
char *ConvertTtsMarks(const char *csvTtsMarks, const char *originalIndices)
{
	buf b = {0};
	int n = 0, *idx = NULL;
	for (const char *p = originalIndices; p && *p;) {
		idx = realloc(idx, (n + 1) * sizeof(int));
		idx[n++] = atoi(p);
		p += strcspn(p, ",");
		p += *p == ',';
	}
	puts_(&b, "[");
	int count = 0;
	for (const char *l = csvTtsMarks ? csvTtsMarks : ""; *l;) {
		size_t len = strcspn(l, "\n");
		char *line = strndup(l, len), *time = NULL, *dur = NULL;
		int start = atoi(line), length = 0;
		char *s = strchr(line, ';');
		if (s) length = atoi(++s), time = strchr(s, ';');
		if (time) *time++ = 0, dur = strchr(time, ';');
		if (dur) *dur++ = 0;
		int a = start < 0 ? 0 : start, e = start + length - 1;
		while (a < n && a <= e && idx[a] < 0) a++;
		while (e >= a && (e >= n || idx[e] < 0)) e--;
		if (dur && a <= e) {
			char item[160];
			snprintf(item, sizeof item, "%s{\"textIndex\":%d,\"textLength\":%d,\"audioTime\":%s,\"audioDuration\":%s}",
				count++ ? "," : "", idx[a], idx[e] - idx[a] + 1, number(time), number(dur));
			puts_(&b, item);
		}
		free(line);
		l += len + (l[len] == '\n');
	}
	puts_(&b, "]");
	free(idx);
	return done(&b);
}

/* Predictions: word lists read once per dictionary file and kept until UninitializePrediction. */
typedef struct dict { char *path, *words; struct dict *next; } dict;
static dict *dicts;
static int initialized;

void InitializePrediction(void) { initialized = 1; }

void UninitializePrediction(void)
{
	while (dicts) {
		dict *d = dicts;
		dicts = d->next;
		free(d->path); free(d->words); free(d);
	}
	FreeAbbreviations();
	initialized = 0;
}

static const char *load_words(const char *dataPath, const char *locale)
{
	char path[4096];
	snprintf(path, sizeof path, "%s/%s/dictionary.dat", dataPath, locale);
	for (dict *d = dicts; d; d = d->next)
		if (!strcmp(d->path, path)) return d->words;
	FILE *f = fopen(path, "rb");
	if (!f) return NULL;
	buf b = {0};
	char chunk[4096];
	size_t n;
	while ((n = fread(chunk, 1, sizeof chunk, f)) > 0) put(&b, chunk, n);
	fclose(f);
	dict *d = calloc(1, sizeof(dict));
	d->path = strdup(path);
	d->words = done(&b);
	d->next = dicts;
	dicts = d;
	return d->words;
}

static const char *last_word(const char *text, size_t *n)
{
	const char *end = text + strlen(text), *w = end;
	while (w > text && word_char(w[-1])) w--;
	*n = end - w;
	return w;
}

/* Items of a list separated by sep that start with prefix (without case), as a JSON array. */
static void put_matches(buf *b, const char *list, char sep, const char *prefix, size_t n, int max)
{
	char seps[3] = {sep, sep == '\n' ? '\r' : 0, 0};
	int count = 0;
	puts_(b, "[");
	for (const char *w = list; n && w && *w && count < max;) {
		size_t len = strcspn(w, seps);
		if (len >= n && !strncasecmp(w, prefix, n)) {
			if (count++) puts_(b, ",");
			put_json(b, w, len);
		}
		w += len;
		w += strspn(w, seps);
	}
	puts_(b, "]");
}

char *GetGlossaryPredictions(const char *text, const char *glossaryWords)
{
	buf b = {0};
	size_t n;
	const char *w = last_word(text, &n);
	puts_(&b, "{\"glossary\":");
	put_matches(&b, glossaryWords, ',', w, n, MAX_GLOSSARY_PREDICTIONS);
	puts_(&b, "}");
	return done(&b);
}

static int listed(const char *json, const char *w, size_t n)
{
	for (const char *p = json; (p = strstr(p, "{\"word\":\"")); p += 9)
		if (!strncmp(p + 9, w, n) && p[9 + n] == '"') return 1;
	return 0;
}

/* Adds the dictionary words that start with prefix, each with the transform that led there. */
static int put_words(buf *b, const char *words, const char *prefix, const char *transform, int count)
{
	size_t n = strlen(prefix);
	for (const char *d = words; *d && n && count < MAX_PREDICTIONS;) {
		size_t len = strcspn(d, "\r\n");
		if (len >= n && !strncasecmp(d, prefix, n) && !listed(b->p, d, len)) {
			puts_(b, count++ ? ",{\"word\":" : "{\"word\":");
			put_json(b, d, len);
			puts_(b, ",\"transforms\":[");
			if (transform) put_json(b, transform, strlen(transform));
			puts_(b, "]}");
		}
		d += len;
		d += strspn(d, "\r\n");
	}
	return count;
}

/* Words that start with the text's last word, then those that start with it after one transform
 * ("error:correct:wordStart", comma separated; wordStart 0 keeps it off the word's first letter). */
char *GetPredictions(const char *dataPath, const char *locale, const char *text, const char *phoneticSpellings, const char *glossaryWords)
{
	const char *words = initialized ? load_words(dataPath, locale) : NULL;
	if (!words) return NULL;
	buf b = {0};
	size_t n;
	const char *w = last_word(text, &n);
	char *typed = strndup(w, n);
	puts_(&b, "{\"glossary\":");
	put_matches(&b, glossaryWords, ',', w, n, MAX_GLOSSARY_PREDICTIONS);
	puts_(&b, ",\"speechModel\":[");
	int count = put_words(&b, words, typed, NULL, 0);
	for (const char *t = phoneticSpellings; n && t && *t; t += strcspn(t, ","), t += *t == ',') {
		char error[256], correct[256], prefix[1024], transform[520];
		int word_start = 1;
		size_t pn = 0, en;
		if (sscanf(t, "%255[^:,]:%255[^:,]:%d", error, correct, &word_start) < 2) continue;
		en = strlen(error);
		for (size_t i = 0; i < n && pn + strlen(correct) + 1 < sizeof prefix;) {
			if ((i || word_start) && i + en <= n && !strncasecmp(w + i, error, en))
				pn += sprintf(prefix + pn, "%s", correct), i += en;
			else
				prefix[pn++] = w[i++];
		}
		prefix[pn] = 0;
		if (!strcasecmp(prefix, typed)) continue;
		snprintf(transform, sizeof transform, "%s:%s", error, correct);
		count = put_words(&b, words, prefix, transform, count);
	}
	puts_(&b, "]}");
	free(typed);
	return done(&b);
}
