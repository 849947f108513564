/*
 * STAND-IN for the FTDI D2XX library (ftd2xx.dll) AND the WELVALIX instrument behind it, so the
 * program's own C# code can run on Linux without hardware. Built as libftd2xx.dll.so, which .NET
 * probes when the C# code P/Invokes "ftd2xx.dll". Written from the callers in this repo only.
 *
 * What it simulates (everything below is computed, nothing is canned):
 *  - one device at index 0 (serial WX100001); line settings are accepted and ignored;
 *  - a 1024-word EEPROM whose user area 0x80..0x3FF holds the calibration text of the simulated
 *    board, packed two characters per word, low byte first (FT_WriteEE changes it for the
 *    process lifetime);
 *  - the 8-byte register-write records sent through FT_Write (writes are never answered);
 *  - 520-byte data packets, one per cycles/frequency seconds while streaming: the V-I curve of a
 *    part under test driven by a sine through the selected source resistor, turned into ADC count
 *    sums through the inverse of the calibration the C# side applies;
 *  - a bench meter on 127.0.0.1:5025 (while the device is open) answering READ? with the DC
 *    voltage at the output.
 * The part: env WELVALIX_STUB_DUT = open | short | r:<ohms> | c:<farads> | l:<henries> | d
 * (default r:1000; numbers may end in p n u m k M G). If env WELVALIX_STUB_DUT_FILE names a file,
 * its first line is used instead and re-read when its mtime changes (checked at most every 200 ms).
 * Env WELVALIX_STUB_DMM_PORT overrides the meter port.
 */
#define _GNU_SOURCE
#include <complex.h>
#include <ctype.h>
#include <locale.h>
#include <math.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef uint32_t FT_STATUS;
enum { FT_OK = 0, FT_INVALID_HANDLE = 1, FT_DEVICE_NOT_FOUND = 2, FT_DEVICE_NOT_OPENED = 3,
       FT_INVALID_PARAMETER = 6, FT_EEPROM_READ_FAILED = 11, FT_EEPROM_WRITE_FAILED = 12 };

#define SERIAL "WX100001"
#define DESCRIPTION "WELVALIX V-I (stand-in)"
#define PACKET 520
#define POINTS 64
#define RXCAP (PACKET * 120)
#define EE_WORDS 1024
#define EE_USER 0x80

/* ---- the simulated board ------------------------------------------------------------------ */
/* DAC: volts = (code - DAC_ZERO) / codes-per-volt, x1 range (+-1 V) or x10 range (gain bit). */
#define DAC_ZERO 976.0
#define DAC_CPV_X1 28562.0
#define DAC_CPV_X10 2797.3
/* ADC channel counts at -10 V and +10 V (one reading); linear in between and beyond. */
static const double adc_neg10[2] = { -30499, -30806 }, adc_pos10[2] = { 30925, 30490 };
/* DC-bias DAC counts: centre and counts per volt (only reported in the calibration text). */
#define BIAS_MID 2048
#define BIAS_CPV 90
/* Source resistors: nominal ohms and the true value fitted on this board. */
static const int r_nom[8] = { 50, 100, 200, 500, 1000, 2000, 5000, 10000 };
static const double r_true[8] = { 49.87, 100.21, 199.6, 501.1, 998.7, 2003.4, 4991.0, 10012.0 };
static const char *r_key[8] = { "50ohm", "100ohm", "200ohm", "500ohm", "1Kohm", "2Kohm", "5Kohm", "10Kohm" };

/* Register addresses and control bits, as the C# side writes them. */
enum { REG_CONTROL = 0x01, REG_DC_OUT = 0x03, REG_DAC_AMP = 0x04, REG_DAC_OFF = 0x05, REG_TEST_MV = 0x06,
       REG_RES = 0x08, REG_POINTS = 0x0A, REG_SPP = 0x0B, REG_CYCLES = 0x0C, REG_FREQ = 0x0E };
enum { CTRL_STOP = 4, CTRL_DC_OUT = 16, CTRL_GAIN_HIGH = 32 };
#define CHECKSUM_SEED 0x5555

/* The part under test. */
enum dut_kind { DUT_OPEN, DUT_SHORT, DUT_R, DUT_C, DUT_L, DUT_D };
struct dut { enum dut_kind kind; double value; };

static struct device {
    int open;
    uint32_t regs[256];
    int streaming;
    double next_due;                /* monotonic seconds when the next packet is due */
    uint16_t seq;
    uint8_t rx[RXCAP];
    size_t rxlen;
    uint8_t part[8];                /* partial write record */
    size_t partlen;
    uint32_t read_timeout_ms;
    struct dut dut;
    char dut_file[512];
    struct timespec dut_mtime;
    double dut_checked;
    pthread_t dmm_thread;
    int dmm_running, dmm_stop;
} dev;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static uint16_t eeprom[EE_WORDS];
static int eeprom_ready;

static double now_s(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec * 1e-9;
}

static locale_t c_locale(void)
{
    static locale_t loc;
    if (!loc) loc = newlocale(LC_ALL_MASK, "C", (locale_t)0);
    return loc;
}

/* ---- EEPROM: the calibration text of the simulated board ---------------------------------- */
static double adc_counts(int ch, double volts)
{
    return adc_neg10[ch] + (volts + 10.0) * (adc_pos10[ch] - adc_neg10[ch]) / 20.0;
}

static void eeprom_init(void)
{
    if (eeprom_ready) return;
    eeprom_ready = 1;
    /* Cert ID: 8 symbols of the 34-symbol cert alphabet, hashed from the serial. */
    static const char alphabet[] = "0123456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    char cert[9];
    uint32_t h = 2166136261u;
    for (const char *s = SERIAL; *s; s++) h = (h ^ (uint8_t)*s) * 16777619u;
    for (int i = 0; i < 8; i++) { cert[i] = alphabet[h % 34]; h = h / 34 + (h << 27) + 0x9E3779B9u; }
    cert[8] = 0;

    char text[1800];
    locale_t old = uselocale(c_locale());
    int n = snprintf(text, sizeof text,
        "Calibration date=2024-03-18 14:05:31\nSerial=%s\nCalCertId=%s\n"
        "DAC@10V=%ld\nDAC@1V=%ld\nDAC@0V=%ld\nDAC@-1V=%ld\nDAC@-10V=%ld\n"
        "ADC0@10V=%ld\nADC0@0V=%ld\nADC0@-10V=%ld\nADC1@10V=%ld\nADC1@0V=%ld\nADC1@-10V=%ld\n"
        "DCBIAS@10V=%d\nDCBIAS@-10V=%d\n",
        SERIAL, cert,
        lround(DAC_ZERO + 10 * DAC_CPV_X10), lround(DAC_ZERO + DAC_CPV_X1), lround(DAC_ZERO),
        lround(DAC_ZERO - DAC_CPV_X1), lround(DAC_ZERO - 10 * DAC_CPV_X10),
        lround(adc_counts(0, 10)), lround(adc_counts(0, 0)), lround(adc_counts(0, -10)),
        lround(adc_counts(1, 10)), lround(adc_counts(1, 0)), lround(adc_counts(1, -10)),
        BIAS_MID + 10 * BIAS_CPV, BIAS_MID - 10 * BIAS_CPV);
    for (int i = 0; i < 8; i++)
        n += snprintf(text + n, sizeof text - n, "%s=%.10g\n", r_key[i], r_true[i]);
    uselocale(old);
    for (int i = 0; i < n; i += 2) {
        uint16_t lo = (uint8_t)text[i], hi = i + 1 < n ? (uint8_t)text[i + 1] : 0;
        eeprom[EE_USER + i / 2] = (uint16_t)(lo | hi << 8);
    }
}

/* ---- the part under test ------------------------------------------------------------------- */
static int parse_dut(const char *s, struct dut *out)
{
    char buf[128];
    size_t n = 0;
    while (*s && isspace((unsigned char)*s)) s++;
    while (s[n] && s[n] != '\n' && s[n] != '\r' && n < sizeof buf - 1) { buf[n] = s[n]; n++; }
    while (n > 0 && isspace((unsigned char)buf[n - 1])) n--;
    buf[n] = 0;
    if (!strcasecmp(buf, "open")) { out->kind = DUT_OPEN; return 1; }
    if (!strcasecmp(buf, "short")) { out->kind = DUT_SHORT; return 1; }
    if (!strcasecmp(buf, "d")) { out->kind = DUT_D; return 1; }
    if (n < 3 || buf[1] != ':') return 0;
    char *end;
    double v = strtod_l(buf + 2, &end, c_locale());
    if (end == buf + 2) return 0;
    const char *suffix = "pnumkMG";
    const double scale[] = { 1e-12, 1e-9, 1e-6, 1e-3, 1e3, 1e6, 1e9 };
    if (*end && strchr(suffix, *end)) v *= scale[strchr(suffix, *end) - suffix], end++;
    if (*end || !isfinite(v)) return 0;
    switch (tolower((unsigned char)buf[0])) {
    case 'r': *out = (struct dut){ v > 0 ? DUT_R : DUT_SHORT, v }; return 1;
    case 'c': *out = (struct dut){ v > 0 ? DUT_C : DUT_OPEN, v }; return 1;
    case 'l': *out = (struct dut){ v > 0 ? DUT_L : DUT_SHORT, v }; return 1;
    }
    return 0;
}

static void refresh_dut(double now)
{
    if (!dev.dut_file[0] || now - dev.dut_checked < 0.2) return;
    dev.dut_checked = now;
    struct stat st;
    if (stat(dev.dut_file, &st) != 0) return;
    if (st.st_mtim.tv_sec == dev.dut_mtime.tv_sec && st.st_mtim.tv_nsec == dev.dut_mtime.tv_nsec) return;
    dev.dut_mtime = st.st_mtim;
    FILE *f = fopen(dev.dut_file, "r");
    char line[256];
    if (!f) return;
    if (fgets(line, sizeof line, f) && !parse_dut(line, &dev.dut))
        fprintf(stderr, "ftd2xx stand-in: bad part '%s' in %s\n", line, dev.dut_file);
    fclose(f);
}

static double true_resistance(void)
{
    uint32_t nominal = dev.regs[REG_RES] ? dev.regs[REG_RES] : 1000;
    for (int i = 0; i < 8; i++)
        if (r_nom[i] == (int)nominal) return r_true[i];
    return nominal;
}

static double dac_volts(double code)
{
    return (code - DAC_ZERO) / ((dev.regs[REG_CONTROL] & CTRL_GAIN_HIGH) ? DAC_CPV_X10 : DAC_CPV_X1);
}

/* Volts across the part for a source of vs volts behind rs ohms, for the diode: bisection on
 * vs = v + rs * is * (exp(v / vt) - 1), which rises with v, between 0 and vs. */
static double diode_volts(double vs, double rs)
{
    const double is = 1e-14, vt = 0.02585;
    double lo = vs < 0 ? vs : 0, hi = vs < 0 ? 0 : vs;
    for (int i = 0; i < 100; i++) {
        double m = 0.5 * (lo + hi);
        if (m + rs * is * expm1(m / vt) < vs) lo = m; else hi = m;
    }
    return 0.5 * (lo + hi);
}

/* Point j of a cycle: the source is offset + peak * sin(theta), theta = -2*pi*j/64 (the samples
 * run backwards in phase, the order the C# reference curves and component estimator use). Sets
 * the voltage across the part and the current into it. */
static void solve_point(int j, double *vdut, double *idut)
{
    double rs = true_resistance();
    *vdut = *idut = 0;
    if (dev.regs[REG_CONTROL] & CTRL_DC_OUT) {       /* DC output mode: the probe sits on the meter, no load */
        *vdut = dac_volts((int32_t)dev.regs[REG_DC_OUT]);
        return;
    }
    double voff = dac_volts((int32_t)dev.regs[REG_DAC_OFF]);
    double vpk = dac_volts(DAC_ZERO + (int32_t)dev.regs[REG_DAC_AMP] / 2.0);
    double theta = -2.0 * M_PI * j / POINTS, w = 2.0 * M_PI * (dev.regs[REG_FREQ] ? dev.regs[REG_FREQ] : 100);
    double vs = voff + vpk * sin(theta);
    double complex z = 0, e = cexp(I * theta);
    switch (dev.dut.kind) {
    case DUT_OPEN: *vdut = vs; *idut = 0; return;
    case DUT_SHORT: *vdut = 0; *idut = vs / rs; return;
    case DUT_D: *vdut = diode_volts(vs, rs); *idut = (vs - *vdut) / rs; return;
    case DUT_R: *vdut = vs * dev.dut.value / (rs + dev.dut.value); *idut = vs / (rs + dev.dut.value); return;
    case DUT_C: z = 1.0 / (I * w * dev.dut.value); *vdut = voff; break;   /* DC: blocks */
    case DUT_L: z = I * w * dev.dut.value; *idut = voff / rs; break;      /* DC: shorts */
    }
    /* sin(theta) = Im(e^{j theta}); the AC part through the complex divider adds to the DC part. */
    double complex iac = vpk * e / (rs + z);
    *idut += cimag(iac);
    *vdut += cimag(iac * z);
}

/* ---- packets --------------------------------------------------------------------------------- */
static void put16(uint8_t *p, uint16_t v) { p[0] = v >> 8; p[1] = (uint8_t)v; }

static int32_t to_sum(double counts, double n)
{
    double s = nearbyint(counts * n);
    return s > INT32_MAX ? INT32_MAX : s < INT32_MIN ? INT32_MIN : (int32_t)s;
}

static void make_packet(uint8_t *p)
{
    double n = (double)(dev.regs[REG_SPP] ? dev.regs[REG_SPP] : 1) * (dev.regs[REG_CYCLES] ? dev.regs[REG_CYCLES] : 1);
    double rs = true_resistance();
    put16(p, dev.seq++);
    put16(p + 2, (uint16_t)dev.regs[REG_CONTROL]);
    put16(p + 4, (uint16_t)dev.regs[REG_FREQ]);
    for (int j = 0; j < POINTS; j++) {
        double v, i;
        solve_point(j, &v, &i);
        /* ADC1 reads the probe; ADC0 reads the probe minus the source-resistor drop, so that the
         * C# (ADC1 - ADC0) / R gives the current into the part. */
        uint32_t s0 = (uint32_t)to_sum(adc_counts(0, v - i * rs), n), s1 = (uint32_t)to_sum(adc_counts(1, v), n);
        uint8_t *q = p + 6 + 8 * j;
        put16(q, s0 >> 16); put16(q + 2, (uint16_t)s0); put16(q + 4, s1 >> 16); put16(q + 6, (uint16_t)s1);
    }
    uint32_t sum = 0;
    for (int k = 0; k < PACKET - 2; k += 2) sum += (uint32_t)(p[k] << 8 | p[k + 1]);
    put16(p + PACKET - 2, (uint16_t)sum);
}

static double packet_period(void)
{
    double f = dev.regs[REG_FREQ] ? dev.regs[REG_FREQ] : 100, c = dev.regs[REG_CYCLES] ? dev.regs[REG_CYCLES] : 1;
    return c / f;
}

/* Queue every packet that has come due by now (a full receive queue drops new packets). */
static void produce(void)
{
    double now = now_s();
    refresh_dut(now);
    if (!dev.open || !dev.streaming) return;
    if (now - dev.next_due > 1.0) dev.next_due = now;   /* nobody asked for a while: skip ahead */
    while (now >= dev.next_due) {
        if (dev.rxlen + PACKET <= RXCAP) { make_packet(dev.rx + dev.rxlen); dev.rxlen += PACKET; }
        dev.next_due += packet_period();
    }
}

/* ---- register writes ------------------------------------------------------------------------- */
static void apply_record(const uint8_t *r)
{
    if (!(r[0] & 0x80)) return;     /* a read request (keepalive): the device sends no answer */
    unsigned addr = (r[0] & 0x7F) << 8 | r[1];
    uint32_t v = (uint32_t)r[2] << 24 | (uint32_t)r[3] << 16 | (uint32_t)r[4] << 8 | r[5];
    if (addr >= 256) return;
    dev.regs[addr] = v;
    if (addr == REG_CONTROL) {
        int on = !(v & CTRL_STOP);
        if (on && !dev.streaming) dev.next_due = now_s() + packet_period();
        dev.streaming = on;
    }
}

static void take_bytes(const uint8_t *b, size_t n)
{
    for (size_t k = 0; k < n; k++) {
        dev.part[dev.partlen++] = b[k];
        if (dev.partlen < 8) continue;
        const uint8_t *r = dev.part;
        uint32_t sum = CHECKSUM_SEED + (r[0] << 8 | r[1]) + (r[2] << 8 | r[3]) + (r[4] << 8 | r[5]);
        if ((uint16_t)sum == (r[6] << 8 | r[7])) { apply_record(r); dev.partlen = 0; }
        else { memmove(dev.part, dev.part + 1, 7); dev.partlen = 7; }   /* slide to resync */
    }
}

/* ---- the bench meter ------------------------------------------------------------------------- */
static double meter_volts(void)
{
    if (!dev.open || !dev.streaming) return 0;
    if (dev.regs[REG_CONTROL] & CTRL_DC_OUT) return dac_volts((int32_t)dev.regs[REG_DC_OUT]);
    return dac_volts((int32_t)dev.regs[REG_DAC_OFF]);    /* a DC meter reads the sine's mean */
}

static int meter_stopping(void) { return __atomic_load_n(&dev.dmm_stop, __ATOMIC_SEQ_CST); }

static void meter_serve(int c)
{
    char line[256];
    size_t n = 0;
    struct pollfd pf = { c, POLLIN, 0 };
    while (!meter_stopping()) {
        if (poll(&pf, 1, 100) <= 0) continue;
        char ch;
        if (recv(c, &ch, 1, 0) <= 0) return;
        if (ch != '\n') { if (n < sizeof line - 1) line[n++] = ch; continue; }
        while (n > 0 && isspace((unsigned char)line[n - 1])) n--;
        line[n] = 0;
        n = 0;
        char out[96];
        if (!strcasecmp(line, "*IDN?"))
            snprintf(out, sizeof out, "WELVALIX,STAND-IN METER,%s,1.0\n", SERIAL);
        else if (!strcasecmp(line, "READ?") || !strcasecmp(line, "FETCH?") || !strncasecmp(line, "MEAS", 4)) {
            pthread_mutex_lock(&mu);
            double v = meter_volts();
            pthread_mutex_unlock(&mu);
            snprintf(out, sizeof out, "%+.8E\n", v);
        } else
            continue;               /* CONFigure / RANGe and the like: accepted silently */
        if (send(c, out, strlen(out), MSG_NOSIGNAL) < 0) return;
    }
}

static void *meter_main(void *arg)
{
    (void)arg;
    uselocale(c_locale());
    const char *ps = getenv("WELVALIX_STUB_DMM_PORT");
    int port = ps && atoi(ps) > 0 ? atoi(ps) : 5025, one = 1;
    int s = socket(AF_INET, SOCK_STREAM, 0);
    struct sockaddr_in a = { .sin_family = AF_INET, .sin_port = htons(port), .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
    if (s < 0) return NULL;
    setsockopt(s, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    if (bind(s, (struct sockaddr *)&a, sizeof a) != 0 || listen(s, 4) != 0) { close(s); return NULL; }
    struct pollfd pf = { s, POLLIN, 0 };
    while (!meter_stopping()) {
        if (poll(&pf, 1, 100) <= 0) continue;
        int c = accept(s, NULL, NULL);
        if (c < 0) continue;
        meter_serve(c);
        close(c);
    }
    close(s);
    return NULL;
}

/* ---- the D2XX entry points ------------------------------------------------------------------- */
#define CHECK(h) do { if ((h) != (void *)&dev || !dev.open) { pthread_mutex_unlock(&mu); return FT_INVALID_HANDLE; } } while (0)
#define SIMPLE(h) { pthread_mutex_lock(&mu); CHECK(h); pthread_mutex_unlock(&mu); return FT_OK; }

FT_STATUS FT_CreateDeviceInfoList(uint32_t *num)
{
    if (!num) return FT_INVALID_PARAMETER;
    *num = 1;
    return FT_OK;
}

FT_STATUS FT_SetVIDPID(uint32_t vid, uint32_t pid) { (void)vid; (void)pid; return FT_OK; }

FT_STATUS FT_GetDeviceInfoDetail(uint32_t index, uint32_t *flags, uint32_t *type, uint32_t *id,
                                 uint32_t *loc, char *serial, char *desc, void **handle)
{
    if (index != 0) return FT_DEVICE_NOT_FOUND;
    pthread_mutex_lock(&mu);
    if (flags) *flags = dev.open ? 1 : 0;
    if (type) *type = 0;
    if (id) *id = 0x0403u << 16 | 0x6015u;
    if (loc) *loc = 0x11;
    if (serial) strcpy(serial, SERIAL);
    if (desc) strcpy(desc, DESCRIPTION);
    if (handle) *handle = dev.open ? (void *)&dev : NULL;
    pthread_mutex_unlock(&mu);
    return FT_OK;
}

FT_STATUS FT_Open(uint32_t index, void **handle)
{
    if (!handle) return FT_INVALID_PARAMETER;
    if (index != 0) return FT_DEVICE_NOT_FOUND;
    pthread_mutex_lock(&mu);
    if (dev.open || dev.dmm_running) { pthread_mutex_unlock(&mu); return FT_DEVICE_NOT_OPENED; }
    eeprom_init();
    memset(dev.regs, 0, sizeof dev.regs);
    dev.regs[REG_CONTROL] = CTRL_STOP;     /* quiet until the program configures and starts it */
    dev.regs[REG_RES] = 1000; dev.regs[REG_FREQ] = 100; dev.regs[REG_POINTS] = POINTS;
    dev.regs[REG_SPP] = 10; dev.regs[REG_CYCLES] = 8; dev.regs[REG_DAC_OFF] = (uint32_t)DAC_ZERO;
    dev.streaming = 0; dev.rxlen = 0; dev.partlen = 0; dev.seq = 0; dev.read_timeout_ms = 0;
    dev.dut = (struct dut){ DUT_R, 1000 };
    const char *env = getenv("WELVALIX_STUB_DUT");
    if (env && !parse_dut(env, &dev.dut)) fprintf(stderr, "ftd2xx stand-in: bad WELVALIX_STUB_DUT '%s'\n", env);
    env = getenv("WELVALIX_STUB_DUT_FILE");
    snprintf(dev.dut_file, sizeof dev.dut_file, "%s", env ? env : "");
    dev.dut_mtime = (struct timespec){ 0, 0 };
    dev.dut_checked = -1e9;
    refresh_dut(now_s());
    dev.open = 1;
    dev.dmm_stop = 0;
    dev.dmm_running = pthread_create(&dev.dmm_thread, NULL, meter_main, NULL) == 0;
    *handle = &dev;
    pthread_mutex_unlock(&mu);
    return FT_OK;
}

FT_STATUS FT_Close(void *h)
{
    pthread_mutex_lock(&mu);
    CHECK(h);
    dev.open = 0;
    dev.streaming = 0;
    dev.rxlen = 0;
    int join = dev.dmm_running;
    __atomic_store_n(&dev.dmm_stop, 1, __ATOMIC_SEQ_CST);
    pthread_mutex_unlock(&mu);
    if (join) pthread_join(dev.dmm_thread, NULL);    /* outside the lock: the meter takes it */
    pthread_mutex_lock(&mu);
    dev.dmm_running = 0;
    pthread_mutex_unlock(&mu);
    return FT_OK;
}

/* Cycling the port drops the device off the bus: the handle is gone, as after FT_Close. */
FT_STATUS FT_CyclePort(void *h) { return FT_Close(h); }
FT_STATUS FT_ResetDevice(void *h) SIMPLE(h)
FT_STATUS FT_SetBaudRate(void *h, uint32_t baud) { (void)baud; SIMPLE(h) }
FT_STATUS FT_SetDataCharacteristics(void *h, uint8_t bits, uint8_t stop, uint8_t parity)
{ (void)bits; (void)stop; (void)parity; SIMPLE(h) }
FT_STATUS FT_SetFlowControl(void *h, uint16_t flow, uint8_t xon, uint8_t xoff)
{ (void)flow; (void)xon; (void)xoff; SIMPLE(h) }
FT_STATUS FT_SetUSBParameters(void *h, uint32_t in, uint32_t out) { (void)in; (void)out; SIMPLE(h) }

FT_STATUS FT_SetTimeouts(void *h, uint32_t read_ms, uint32_t write_ms)
{
    (void)write_ms;
    pthread_mutex_lock(&mu);
    CHECK(h);
    dev.read_timeout_ms = read_ms;
    pthread_mutex_unlock(&mu);
    return FT_OK;
}

FT_STATUS FT_GetStatus(void *h, uint32_t *rx, uint32_t *tx, uint32_t *events)
{
    pthread_mutex_lock(&mu);
    CHECK(h);
    produce();
    if (rx) *rx = (uint32_t)dev.rxlen;
    if (tx) *tx = 0;
    if (events) *events = 0;
    pthread_mutex_unlock(&mu);
    return FT_OK;
}

/* Returns once n bytes are queued or the read timeout (0 = none) has run out, with what there is. */
FT_STATUS FT_Read(void *h, uint8_t *buf, uint32_t n, uint32_t *got)
{
    if (!buf || !got) return FT_INVALID_PARAMETER;
    *got = 0;
    pthread_mutex_lock(&mu);
    CHECK(h);
    double deadline = now_s() + dev.read_timeout_ms / 1000.0;
    for (;;) {
        produce();
        double now = now_s();
        if (!dev.open || dev.rxlen >= n || now >= deadline) break;
        double wait = deadline - now;
        if (dev.streaming && dev.next_due - now < wait) wait = dev.next_due - now;
        if (wait > 0.02) wait = 0.02;
        if (wait < 0.0005) wait = 0.0005;
        pthread_mutex_unlock(&mu);
        struct timespec ts = { 0, (long)(wait * 1e9) };
        nanosleep(&ts, NULL);
        pthread_mutex_lock(&mu);
    }
    size_t k = dev.rxlen < n ? dev.rxlen : n;     /* closed meanwhile: rxlen is 0 */
    memcpy(buf, dev.rx, k);
    memmove(dev.rx, dev.rx + k, dev.rxlen - k);
    dev.rxlen -= k;
    *got = (uint32_t)k;
    pthread_mutex_unlock(&mu);
    return FT_OK;
}

FT_STATUS FT_Write(void *h, const uint8_t *buf, uint32_t n, uint32_t *written)
{
    if ((!buf && n) || !written) return FT_INVALID_PARAMETER;
    pthread_mutex_lock(&mu);
    CHECK(h);
    produce();                      /* packets due before the change carry the old settings */
    take_bytes(buf, n);
    *written = n;
    pthread_mutex_unlock(&mu);
    return FT_OK;
}

FT_STATUS FT_ReadEE(void *h, uint32_t addr, uint16_t *data)
{
    if (!data) return FT_INVALID_PARAMETER;
    pthread_mutex_lock(&mu);
    CHECK(h);
    if (addr >= EE_WORDS) { pthread_mutex_unlock(&mu); return FT_EEPROM_READ_FAILED; }
    *data = eeprom[addr];
    pthread_mutex_unlock(&mu);
    return FT_OK;
}

FT_STATUS FT_WriteEE(void *h, uint32_t addr, uint16_t data)
{
    pthread_mutex_lock(&mu);
    CHECK(h);
    if (addr >= EE_WORDS) { pthread_mutex_unlock(&mu); return FT_EEPROM_WRITE_FAILED; }
    eeprom[addr] = data;
    pthread_mutex_unlock(&mu);
    return FT_OK;
}

FT_STATUS FT_Purge(void *h, uint32_t mask)
{
    pthread_mutex_lock(&mu);
    CHECK(h);
    if (mask & 1) dev.rxlen = 0;
    if (mask & 2) dev.partlen = 0;
    pthread_mutex_unlock(&mu);
    return FT_OK;
}
