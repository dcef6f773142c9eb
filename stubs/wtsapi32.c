/* Stand-in for Windows' Remote Desktop Services API (wtsapi32.dll), for BriviNor's WTSApi under Mono.
 * WTSQuerySessionInformation answers WTSClientAddress from this machine's own remote logins: a session is
 * the Linux session whose leader has that pid (-1: the caller's own), and its client's address is the first
 * word of SSH_CLIENT in the leader's environment, as sshd sets it. Built as libwtsapi32.so and libWtsapi32.so. */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct
{
	int AddressFamily;
	unsigned char Address[20];
} WTS_CLIENT_ADDRESS;

int WTSQuerySessionInformation(void *server, int sessionId, int infoClass, void **buffer, unsigned int *bytesReturned)
{
	pid_t leader = sessionId == -1 ? getsid(0) : sessionId;
	char path[64], ip[64] = "", *entry = NULL;
	size_t size = 0;
	FILE *environment;
	WTS_CLIENT_ADDRESS *clientAddress;

	*buffer = NULL;
	*bytesReturned = 0;
	if (infoClass != 14 || getsid(leader) != leader)
		return 0;
	snprintf(path, sizeof path, "/proc/%d/environ", (int)leader);
	if ((environment = fopen(path, "r")) == NULL)
		return 0;
	while (getdelim(&entry, &size, '\0', environment) > 0)
		if (strncmp(entry, "SSH_CLIENT=", 11) == 0)
			sscanf(entry + 11, "%63s", ip);
	free(entry);
	fclose(environment);

	clientAddress = calloc(1, sizeof *clientAddress);
	if (inet_pton(AF_INET, ip, clientAddress->Address + 2) == 1)
		clientAddress->AddressFamily = 2;
	else if (inet_pton(AF_INET6, ip, clientAddress->Address) == 1)
		clientAddress->AddressFamily = 23;
	*buffer = clientAddress;
	*bytesReturned = sizeof *clientAddress;
	return 1;
}

void WTSFreeMemory(void *memory)
{
	free(memory);
}
