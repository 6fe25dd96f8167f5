/* Stand-in for HAMLOG's Hamlog50.dll: the calls HamlogDllWriter makes, writing QSOs into a "List Tag"
 * HDB (dBASE III) so that the write-back runs on Linux. Built with gcc into a shared object named Hamlog50.dll. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define MAX_FIELDS 64

typedef struct { char name[12]; int offset; int width; } field_t;

/* One HDB open at a time, as HamlogDllWriter uses it. */
static FILE *hdb;
static int header_size, record_size, field_count;
static unsigned int record_count;
static field_t fields[MAX_FIELDS];

/* Work-area fields, packed in this order from offset 0 (HamlogDllWriter.ComputeLayout). */
enum { CALLS, DATE, TIME, CODE, GLID, QSL, FLAG1, HIS, MY, FREQ, MODE, NAME, QTH, RMK1, RMK2, SLOTS };
static int slot_offset[SLOTS];

static const field_t *field(const char *name)
{
    for (int i = 0; i < field_count; i++)
        if (strcasecmp(fields[i].name, name) == 0) return &fields[i];
    return NULL;
}

static int width(const char *name)
{
    const field_t *f = field(name);
    return f ? f->width : 0;
}

static void compute_layout(void)
{
    int sizes[SLOTS] = {
        width("CALLS") + width("IGN") + 1, 9, 7, width("CODE") + 1, width("GL") + 1, width("QSL") + 1, 2,
        width("HIS") + 1, width("MY") + 1, width("FREQ") + 1, width("MODE") + 1, width("NAME") + 1,
        width("QTH") + 1, width("RMK1") + 1, width("RMK2") + 1,
    };
    for (int i = 0, pos = 0; i < SLOTS; pos += sizes[i], i++) slot_offset[i] = pos;
}

static const char *slot(const unsigned char *th, int s) { return (const char *)th + slot_offset[s]; }

/* Space-padded text field; the value is cut at the field's width. */
static void put_text(unsigned char *rec, const char *name, const char *value, size_t len)
{
    const field_t *f = field(name);
    if (!f) return;
    memset(rec + f->offset, ' ', f->width);
    memcpy(rec + f->offset, value, len < (size_t)f->width ? len : (size_t)f->width);
}

static void put_slot(unsigned char *rec, const char *name, const unsigned char *th, int s)
{
    put_text(rec, name, slot(th, s), strlen(slot(th, s)));
}

/* Turns the work area into the record's fields; fields the work area doesn't hold are left as they are. */
static void fill_record(unsigned char *rec, const unsigned char *th)
{
    const field_t *f;
    int a, b, c;
    rec[0] = ' ';

    const char *calls = slot(th, CALLS);
    size_t len = strlen(calls), cw = (size_t)width("CALLS");
    put_text(rec, "CALLS", calls, len < cw ? len : cw);
    put_text(rec, "IGN", calls + (len < cw ? len : cw), len > cw ? len - cw : 0);

    if ((f = field("DATE"))) {
        memset(rec + f->offset, 0, f->width);
        if (f->width >= 4 && sscanf(slot(th, DATE), "%d/%d/%d", &a, &b, &c) == 3) {
            rec[f->offset + 1] = (unsigned char)a;
            rec[f->offset + 2] = (unsigned char)b;
            rec[f->offset + 3] = (unsigned char)c;
        }
    }
    if ((f = field("TIME"))) {
        const char *t = slot(th, TIME);
        memset(rec + f->offset, 0, f->width);
        if (f->width >= 2 && sscanf(t, "%d:%d", &a, &b) == 2) {
            rec[f->offset] = (unsigned char)a;
            rec[f->offset + 1] = (unsigned char)(b | (t[strlen(t) - 1] == 'U' ? 0x80 : 0));
        }
    }
    if ((f = field("FLAG"))) {
        memset(rec + f->offset, ' ', f->width);
        memcpy(rec + f->offset, slot(th, FLAG1), f->width < 2 ? f->width : 2);
    }
    put_slot(rec, "CODE", th, CODE);
    put_slot(rec, "GL", th, GLID);
    put_slot(rec, "QSL", th, QSL);
    put_slot(rec, "HIS", th, HIS);
    put_slot(rec, "MY", th, MY);
    put_slot(rec, "FREQ", th, FREQ);
    put_slot(rec, "MODE", th, MODE);
    put_slot(rec, "NAME", th, NAME);
    put_slot(rec, "QTH", th, QTH);
    put_slot(rec, "RMK1", th, RMK1);
    put_slot(rec, "RMK2", th, RMK2);
}

static void write_count(void)
{
    unsigned char n[4] = { record_count, record_count >> 8, record_count >> 16, record_count >> 24 };
    fseek(hdb, 4, SEEK_SET);
    fwrite(n, 1, 4, hdb);
}

static int write_record(unsigned int rno, const unsigned char *rec)
{
    long at = header_size + (long)(rno - 1) * record_size;
    return fseek(hdb, at, SEEK_SET) == 0 && fwrite(rec, 1, record_size, hdb) == (size_t)record_size ? 0 : 5;
}

/* fname is the HDB path without its extension. 0 on success. */
int HamlogOpen(void *func, unsigned char *th, const char *fname, int isComp)
{
    char path[4096];
    unsigned char head[32], desc[32];
    (void)func; (void)th; (void)isComp;
    if (hdb) return 2;
    snprintf(path, sizeof path, "%s.hdb", fname);
    if (!(hdb = fopen(path, "r+b"))) {
        snprintf(path, sizeof path, "%s.HDB", fname);
        if (!(hdb = fopen(path, "r+b"))) return 1;
    }
    if (fread(head, 1, 32, hdb) != 32) {
        fclose(hdb);
        hdb = NULL;
        return 3;
    }
    record_count = head[4] | head[5] << 8 | head[6] << 16 | (unsigned int)head[7] << 24;
    header_size = head[8] | head[9] << 8;
    record_size = head[10] | head[11] << 8;
    field_count = 0;
    for (int pos = 32, offset = 1; pos + 32 <= header_size && field_count < MAX_FIELDS; pos += 32) {
        if (fread(desc, 1, 32, hdb) != 32 || desc[0] == 0x0D) break;
        field_t *f = &fields[field_count++];
        memcpy(f->name, desc, 11);
        f->name[11] = '\0';
        f->width = desc[16];
        f->offset = offset;
        offset += f->width;
    }
    compute_layout();
    return 0;
}

/* Writes the record count and today's date into the header and closes the HDB. */
void HamlogClose(unsigned char *th, int isComp)
{
    (void)th; (void)isComp;
    if (!hdb) return;
    time_t now = time(NULL);
    struct tm *t = localtime(&now);
    unsigned char date[3] = { t->tm_year % 100, t->tm_mon + 1, t->tm_mday };
    fseek(hdb, 1, SEEK_SET);
    fwrite(date, 1, 3, hdb);
    write_count();
    fclose(hdb);
    hdb = NULL;
}

/* 0 when record rno exists. */
int THW_read(unsigned char *th, int rno, int sepa)
{
    (void)th; (void)sepa;
    return hdb && rno >= 1 && (unsigned int)rno <= record_count ? 0 : 1;
}

/* Appends the work area as a new record, keeping the file length header + count x size + 0x1A. */
int THW_append(unsigned char *th, int flg, int *mes)
{
    (void)flg; (void)mes;
    if (!hdb) return 2;
    unsigned char *rec = malloc(record_size);
    memset(rec, ' ', record_size);
    fill_record(rec, th);
    int rc = write_record(record_count + 1, rec);
    free(rec);
    if (rc != 0 || fputc(0x1A, hdb) == EOF) return 5;
    record_count++;
    write_count();
    fflush(hdb);
    return 0;
}

/* Writes the work area into record rno. */
int THW_update(unsigned char *th, unsigned char *th2, int rno, int flg, int *mes)
{
    (void)th2; (void)flg; (void)mes;
    if (THW_read(th, rno, 0) != 0) return 1;
    unsigned char *rec = malloc(record_size);
    long at = header_size + (long)(rno - 1) * record_size;
    int rc = fseek(hdb, at, SEEK_SET) == 0 && fread(rec, 1, record_size, hdb) == (size_t)record_size ? 0 : 4;
    if (rc == 0) {
        fill_record(rec, th);
        rc = write_record(rno, rec);
    }
    free(rec);
    fflush(hdb);
    return rc;
}
