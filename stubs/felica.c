/*
 * felica.dll の代役 (スタブ)
 *
 * リーダ/ライター本体とベンダーのライブラリ felica.dll はここでは手に入らないので、
 * src/Felica.cs が DllImport する関数だけをこのファイルで用意する。
 * gcc で libfelica.so にビルドし、FelicaTest.exe の横に置く (Mono が felica.dll として読み込む)。
 *
 * リーダ/ライターを一台だけ模擬する:
 *   - 環境変数 FELICA_READER がファイルを指している間、リーダ/ライターが接続されている
 *   - そのファイルには読取部に置かれたカードの IDm を 16 桁の 16 進数で書く
 *     (ポーリングのたびに読み直す。ファイルがない、または空ならカードなし)
 *   - 初期化前の呼び出し、オープン前のポーリングとファームウェア取得は失敗する
 * バージョン、著作権情報、ファームウェアの文字列はこのスタブ独自のもの。
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define IDM_SIZE 8

/* ポーリング条件 */
typedef struct {
    unsigned char *system_code;
    unsigned char time_slot;
} structure_polling;

/* カード情報 */
typedef struct {
    unsigned char *card_idm;
    unsigned char *card_pmm;
} structure_card_information;

static int initialized = 0;     /* ライブラリ初期化済み */
static int opened = 0;          /* リーダ/ライターオープン済み (初期化済みでのみ立つ) */

/* 文字列をバッファに写す */
static int copy_text(char *buffer, int size, const char *text)
{
    if (buffer == NULL || size <= 0) {
        return 0;
    }
    snprintf(buffer, size, "%s", text);
    return 1;
}

int initialize_library(void)
{
    initialized = 1;
    return 1;
}

int dispose_library(void)
{
    if (!initialized) {
        return 0;
    }
    initialized = 0;
    opened = 0;
    return 1;
}

int get_library_version(char *version, int size)
{
    return initialized && copy_text(version, size, "stub 1.0");
}

int get_copyright_info(char *info, int size)
{
    return initialized && copy_text(info, size, "felica.dll stand-in (stubs/felica.c)");
}

int open_reader_writer_auto(void)
{
    /* FELICA_READER がなければリーダ/ライターは見つからない */
    if (!initialized || getenv("FELICA_READER") == NULL) {
        return 0;
    }
    opened = 1;
    return 1;
}

int close_reader_writer(void)
{
    if (!opened) {
        return 0;
    }
    opened = 0;
    return 1;
}

int get_firmware_version(char *version, int size)
{
    return opened && copy_text(version, size, "stub firmware 1.0");
}

int polling_and_get_card_information(structure_polling *polling, unsigned char *number_of_cards,
                                     structure_card_information *card_information)
{
    const char *path = getenv("FELICA_READER");
    char hex[2 * IDM_SIZE + 1] = "";
    FILE *fp;
    int i;

    if (!opened || path == NULL || polling == NULL || polling->system_code == NULL
        || number_of_cards == NULL || card_information == NULL || card_information->card_idm == NULL) {
        return 0;
    }

    /* ファイルを読み直す: 16 桁の 16 進数があればカードあり */
    *number_of_cards = 0;
    fp = fopen(path, "r");
    if (fp == NULL) {
        return 1;
    }
    if (fscanf(fp, "%16s", hex) == 1 && strlen(hex) == 2 * IDM_SIZE
        && strspn(hex, "0123456789abcdefABCDEF") == 2 * IDM_SIZE) {
        for (i = 0; i < IDM_SIZE; i++) {
            unsigned int value;
            sscanf(hex + 2 * i, "%2x", &value);
            card_information->card_idm[i] = (unsigned char)value;
            if (card_information->card_pmm != NULL) {
                card_information->card_pmm[i] = 0;
            }
        }
        *number_of_cards = 1;
    }
    fclose(fp);
    return 1;
}
