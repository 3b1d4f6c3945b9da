/*
 * Stand-in for winscard.dll, the Windows PC/SC library, which can't be had here. It exports the
 * functions that 005's WinSCard declares, with the parameter sizes of those declarations (DWORD as
 * 32 bits, handles pointer-sized). It shows one reader, "Jalsarix Virtual Reader 0", holding one
 * card (T=1, a fixed ATR) that answers each command APDU with the bytes it received followed by
 * 90 00. The setting JALSARIX_CARD_FILE, when given, names a file: the card is in the reader only
 * while that file exists, so removing the file removes the card.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define SCARD_S_SUCCESS 0u
#define SCARD_E_CANCELLED 0x80100002u
#define SCARD_E_INSUFFICIENT_BUFFER 0x80100008u
#define SCARD_E_UNKNOWN_READER 0x80100009u
#define SCARD_E_TIMEOUT 0x8010000Au
#define SCARD_E_NO_SMARTCARD 0x8010000Cu
#define SCARD_W_REMOVED_CARD 0x80100069u
#define STATE_CHANGED 0x2u
#define STATE_UNKNOWN 0x4u
#define STATE_EMPTY 0x10u
#define STATE_PRESENT 0x20u
#define PROTOCOL_T1 2u
#define INFINITE 0xFFFFFFFFu

static const char READER[] = "Jalsarix Virtual Reader 0";
static const uint8_t ATR[] = { 0x3B, 0x88, 0x80, 0x01, 'J', 'A', 'L', 'S', 'A', 'R', 'I', 'X', 0x5E };
static volatile int cancelled, waiting;

typedef struct { uint32_t dwProtocol; uint32_t cbPciLength; } io_request_t;
typedef struct {
    const char *szReader; void *pvUserData;
    uint32_t dwCurrentState; uint32_t dwEventState; uint32_t cbAtr; uint8_t rgbAtr[36];
} reader_state_t;

static int card_present(void)
{
    const char *f = getenv("JALSARIX_CARD_FILE");
    return f == NULL || access(f, F_OK) == 0;
}

uint32_t SCardEstablishContext(uint32_t scope, void *r1, void *r2, intptr_t *ctx)
{
    (void)scope; (void)r1; (void)r2;
    *ctx = 1;
    return SCARD_S_SUCCESS;
}

uint32_t SCardReleaseContext(intptr_t ctx) { (void)ctx; return SCARD_S_SUCCESS; }

/* The reader list as a multi-string: the name, its zero, and a closing zero. */
uint32_t SCardListReadersA(intptr_t ctx, const char *groups, char *readers, uint32_t *len)
{
    uint32_t need = sizeof READER + 1;
    (void)ctx; (void)groups;
    if (readers != NULL) {
        if (*len < need) return SCARD_E_INSUFFICIENT_BUFFER;
        memcpy(readers, READER, sizeof READER);
        readers[sizeof READER] = 0;
    }
    *len = need;
    return SCARD_S_SUCCESS;
}

/* Ends a wait of SCardGetStatusChange that is under way. */
uint32_t SCardCancel(intptr_t ctx) { (void)ctx; if (waiting) cancelled = 1; return SCARD_S_SUCCESS; }

/* Polls the card every 50 ms until a reader's state differs from the caller's current state. */
uint32_t SCardGetStatusChangeA(intptr_t ctx, uint32_t timeout, reader_state_t *states, uint32_t count)
{
    uint32_t waited = 0, i;
    (void)ctx;
    waiting = 1;
    for (;;) {
        int changed = 0;
        if (cancelled) { cancelled = waiting = 0; return SCARD_E_CANCELLED; }
        for (i = 0; i < count; i++) {
            uint32_t now = strcmp(states[i].szReader, READER) != 0 ? STATE_UNKNOWN
                         : card_present() ? STATE_PRESENT : STATE_EMPTY;
            if (now == STATE_PRESENT) {
                states[i].cbAtr = sizeof ATR;
                memcpy(states[i].rgbAtr, ATR, sizeof ATR);
            }
            if ((states[i].dwCurrentState & ~STATE_CHANGED) != now) {
                states[i].dwEventState = now | STATE_CHANGED;
                changed = 1;
            } else {
                states[i].dwEventState = now;
            }
        }
        if (changed || (timeout != INFINITE && waited >= timeout)) {
            waiting = 0;
            return changed ? SCARD_S_SUCCESS : SCARD_E_TIMEOUT;
        }
        usleep(50000);
        waited += 50;
    }
}

uint32_t SCardConnectA(intptr_t ctx, const char *reader, uint32_t share, uint32_t protocols, intptr_t *card, uint32_t *active)
{
    (void)ctx; (void)share; (void)protocols;
    if (strcmp(reader, READER) != 0) return SCARD_E_UNKNOWN_READER;
    if (!card_present()) return SCARD_E_NO_SMARTCARD;
    *card = 2;
    *active = PROTOCOL_T1;
    return SCARD_S_SUCCESS;
}

uint32_t SCardStatusA(intptr_t card, char *name, uint32_t *nameLen, uint32_t *state, uint32_t *protocol, uint8_t *atr, uint32_t *atrLen)
{
    (void)card; (void)name;
    if (!card_present()) return SCARD_W_REMOVED_CARD;
    *nameLen = 0;
    *state = 6; /* SCARD_SPECIFIC: ready for commands */
    *protocol = PROTOCOL_T1;
    if (*atrLen < sizeof ATR) return SCARD_E_INSUFFICIENT_BUFFER;
    memcpy(atr, ATR, sizeof ATR);
    *atrLen = sizeof ATR;
    return SCARD_S_SUCCESS;
}

/* The card's answer: the command followed by the status word 90 00. */
uint32_t SCardTransmit(intptr_t card, const io_request_t *send, const uint8_t *cmd, uint32_t cmdLen,
                       io_request_t *recv, uint8_t *resp, uint32_t *respLen)
{
    (void)card; (void)send; (void)recv;
    if (!card_present()) return SCARD_W_REMOVED_CARD;
    if (*respLen < cmdLen + 2) return SCARD_E_INSUFFICIENT_BUFFER;
    memcpy(resp, cmd, cmdLen);
    resp[cmdLen] = 0x90;
    resp[cmdLen + 1] = 0x00;
    *respLen = cmdLen + 2;
    return SCARD_S_SUCCESS;
}

uint32_t SCardBeginTransaction(intptr_t card) { (void)card; return card_present() ? SCARD_S_SUCCESS : SCARD_W_REMOVED_CARD; }
uint32_t SCardEndTransaction(intptr_t card, uint32_t disp) { (void)card; (void)disp; return SCARD_S_SUCCESS; }
uint32_t SCardDisconnect(intptr_t card, uint32_t disp) { (void)card; (void)disp; return SCARD_S_SUCCESS; }
