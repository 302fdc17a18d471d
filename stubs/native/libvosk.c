/* Stand-in for libvosk: the vosk_* calls VoskNative makes, over Debian's pocketsphinx (open
   vocabulary), answering Vosk's JSON. A model folder holds am/ and conf/model.conf, whose lines are
   pocketsphinx arguments (-hmm, -lm, -dict ...). An utterance ends at the silence after speech. */
#include <pocketsphinx.h>
#include <sphinxbase/err.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { cmd_ln_t *config; } VoskModel;
typedef struct { ps_decoder_t *ps; int alternatives, speech; char *json; } VoskRecognizer;

void vosk_set_log_level(int level) { if (level < 0) err_set_logfp(NULL); }

VoskModel *vosk_model_new(const char *path)
{
    char p[4096]; struct stat st;
    snprintf(p, sizeof p, "%s/am", path);
    if (stat(p, &st) != 0 || !S_ISDIR(st.st_mode)) return NULL;
    snprintf(p, sizeof p, "%s/conf/model.conf", path);
    cmd_ln_t *c = cmd_ln_parse_file_r(NULL, ps_args(), p, FALSE);
    if (!c) return NULL;
    VoskModel *m = calloc(1, sizeof *m);
    m->config = c;
    return m;
}

void vosk_model_free(VoskModel *m) { if (m) { cmd_ln_free_r(m->config); free(m); } }

VoskRecognizer *vosk_recognizer_new(VoskModel *m, float rate)
{
    cmd_ln_set_float_r(m->config, "-samprate", rate);
    ps_decoder_t *ps = ps_init(m->config);
    if (!ps) return NULL;
    VoskRecognizer *rec = calloc(1, sizeof *rec);
    rec->ps = ps;
    ps_start_utt(ps);
    return rec;
}

void vosk_recognizer_set_max_alternatives(VoskRecognizer *rec, int max) { rec->alternatives = max; }

static void append_escaped(char *out, size_t size, const char *s)
{
    size_t n = strlen(out);
    for (; s && *s && n + 3 < size; s++)
    {
        if (*s == '"' || *s == '\\') out[n++] = '\\';
        out[n++] = *s;
    }
    out[n] = 0;
}

static void set_json(VoskRecognizer *rec, const char *s) { free(rec->json); rec->json = strdup(s); }

/* Ends the utterance and keeps its result as Vosk's JSON: the best text, or up to the set number
   of distinct alternatives with their scores. */
static void finish(VoskRecognizer *rec)
{
    char out[8192] = "";
    int32 score = 0;
    ps_end_utt(rec->ps);
    const char *best = ps_get_hyp(rec->ps, &score);
    if (rec->alternatives <= 0)
    {
        strcat(out, "{\"text\" : \"");
        append_escaped(out, sizeof out, best ? best : "");
        strcat(out, "\"}");
    }
    else
    {
        char seen[16][256]; int count = 0;
        strcat(out, "{\"alternatives\" : [");
        if (best && *best)
        {
            snprintf(out + strlen(out), 64, "{\"confidence\" : %d, \"text\" : \"", score);
            append_escaped(out, sizeof out, best);
            strcat(out, "\"}");
            snprintf(seen[count++], 256, "%s", best);
        }
        ps_nbest_t *nb = ps_nbest(rec->ps);
        for (; nb && count < rec->alternatives && count < 16 && (nb = ps_nbest_next(nb)); )
        {
            const char *h = ps_nbest_hyp(nb, &score);
            int dup = !h || !*h;
            for (int i = 0; i < count && !dup; i++) dup = strcmp(seen[i], h) == 0;
            if (dup) continue;
            snprintf(seen[count++], 256, "%s", h);
            snprintf(out + strlen(out), 64, "%s{\"confidence\" : %d, \"text\" : \"", count > 1 ? ", " : "", score);
            append_escaped(out, sizeof out, h);
            strcat(out, "\"}");
        }
        if (nb) ps_nbest_free(nb);
        if (count == 0) strcat(out, "{\"confidence\" : 0, \"text\" : \"\"}");
        strcat(out, "]}");
    }
    set_json(rec, out);
    rec->speech = 0;
    ps_start_utt(rec->ps);
}

int vosk_recognizer_accept_waveform(VoskRecognizer *rec, const char *data, int length)
{
    ps_process_raw(rec->ps, (const int16 *)data, length / 2, FALSE, FALSE);
    if (ps_get_in_speech(rec->ps)) { rec->speech = 1; return 0; }
    if (!rec->speech) return 0;
    finish(rec);
    return 1;
}

const char *vosk_recognizer_result(VoskRecognizer *rec)
{
    if (!rec->json) set_json(rec, rec->alternatives > 0 ? "{\"alternatives\" : []}" : "{\"text\" : \"\"}");
    return rec->json;
}

const char *vosk_recognizer_partial_result(VoskRecognizer *rec)
{
    char out[4096] = "{\"partial\" : \"";
    int32 score;
    const char *h = rec->speech ? ps_get_hyp(rec->ps, &score) : NULL;
    append_escaped(out, sizeof out, h ? h : "");
    strcat(out, "\"}");
    set_json(rec, out);
    return rec->json;
}

const char *vosk_recognizer_final_result(VoskRecognizer *rec)
{
    finish(rec);
    return rec->json;
}

void vosk_recognizer_reset(VoskRecognizer *rec)
{
    ps_end_utt(rec->ps);
    rec->speech = 0;
    ps_start_utt(rec->ps);
}

void vosk_recognizer_free(VoskRecognizer *rec)
{
    if (!rec) return;
    ps_end_utt(rec->ps);
    ps_free(rec->ps);
    free(rec->json);
    free(rec);
}
