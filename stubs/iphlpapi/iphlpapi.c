/*
 * Stand-in for Windows' iphlpapi.dll, with only SendARP (ARP.cs). Built into libiphlpapi.so
 * beside the program, where Mono finds it for "iphlpapi.dll". It sends nothing: it answers with
 * the hardware address of this machine's interface when the address is one of that interface's
 * own addresses, or with a complete entry of /proc/net/arp; else ERROR_BAD_NET_NAME.
 */
#include <arpa/inet.h>
#include <ifaddrs.h>
#include <netinet/in.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define NO_ERROR 0
#define ERROR_BAD_NET_NAME 67
#define ATF_COM 0x2

static int parse_mac(const char *text, unsigned char *mac, int *len)
{
    unsigned int b[6];
    int i;
    if (*len < 6 || sscanf(text, "%x:%x:%x:%x:%x:%x", &b[0], &b[1], &b[2], &b[3], &b[4], &b[5]) != 6)
        return ERROR_BAD_NET_NAME;
    for (i = 0; i < 6; i++)
        mac[i] = (unsigned char)b[i];
    *len = 6;
    return NO_ERROR;
}

static int own_interface(uint32_t dest, unsigned char *mac, int *len)
{
    struct ifaddrs *list, *ifa;
    int result = ERROR_BAD_NET_NAME;
    if (getifaddrs(&list) != 0)
        return result;
    for (ifa = list; ifa != NULL && result != NO_ERROR; ifa = ifa->ifa_next) {
        char path[128], text[64] = "";
        FILE *f;
        if (ifa->ifa_addr == NULL || ifa->ifa_addr->sa_family != AF_INET ||
            ((struct sockaddr_in *)ifa->ifa_addr)->sin_addr.s_addr != dest)
            continue;
        snprintf(path, sizeof path, "/sys/class/net/%s/address", ifa->ifa_name);
        if ((f = fopen(path, "r")) != NULL) {
            if (fgets(text, sizeof text, f) != NULL)
                result = parse_mac(text, mac, len);
            fclose(f);
        }
    }
    freeifaddrs(list);
    return result;
}

static int arp_table(uint32_t dest, unsigned char *mac, int *len)
{
    char line[256], ip[64], hw[64];
    unsigned int type, flags;
    struct in_addr addr;
    int result = ERROR_BAD_NET_NAME;
    FILE *f = fopen("/proc/net/arp", "r");
    if (f == NULL)
        return result;
    if (fgets(line, sizeof line, f) != NULL) /* the heading */
        while (result != NO_ERROR && fgets(line, sizeof line, f) != NULL)
            if (sscanf(line, "%63s 0x%x 0x%x %63s", ip, &type, &flags, hw) == 4 &&
                inet_aton(ip, &addr) && addr.s_addr == dest && (flags & ATF_COM))
                result = parse_mac(hw, mac, len);
    fclose(f);
    return result;
}

/* DestIP is the address in network byte order, as the IPAddr of Windows. SrcIP is not used. */
int SendARP(uint32_t DestIP, uint32_t SrcIP, unsigned char *pMacAddr, int *PhyAddrLen)
{
    (void)SrcIP;
    if (own_interface(DestIP, pMacAddr, PhyAddrLen) == NO_ERROR)
        return NO_ERROR;
    return arp_table(DestIP, pMacAddr, PhyAddrLen);
}
