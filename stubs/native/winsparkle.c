/* Stand-in for WinSparkle.dll, the Windows updater library, which is not served here.
 * The updater is a host service: this prints each call with its arguments and, for a check,
 * that the update feed can't be reached from this machine. Mono passes the wide strings of
 * win_sparkle_set_app_details as UTF-16, so they are read as 16-bit units. */
#include <stdio.h>
#include <stdint.h>

static void print_wide(const uint16_t *text)
{
    for (; text != NULL && *text != 0; text++)
        putchar(*text < 128 ? (int)*text : '?');
}

void win_sparkle_set_appcast_url(const char *url)
{
    printf("WinSparkle stand-in: appcast URL %s\n", url);
    fflush(stdout);
}

void win_sparkle_set_app_details(const uint16_t *company, const uint16_t *app, const uint16_t *version)
{
    printf("WinSparkle stand-in: app details ");
    print_wide(company);
    printf(", ");
    print_wide(app);
    printf(", ");
    print_wide(version);
    printf("\n");
    fflush(stdout);
}

void win_sparkle_init(void)
{
    printf("WinSparkle stand-in: init\n");
    fflush(stdout);
}

static void check(const char *how)
{
    printf("WinSparkle stand-in: check for updates %s: the update feed can't be reached from this machine\n", how);
    fflush(stdout);
}

void win_sparkle_check_update_with_ui(void)
{
    check("with UI");
}

void win_sparkle_check_update_without_ui(void)
{
    check("without UI");
}

void win_sparkle_cleanup(void)
{
    printf("WinSparkle stand-in: cleanup\n");
    fflush(stdout);
}
