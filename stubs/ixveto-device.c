/*
 * IXVETO-RS device stand-in: NOT the device, only a plain replacement so the
 * program can run without the hardware.  It makes a pseudo-terminal, prints
 * its path on the first line, and answers the program as the device does:
 *   'i'                      -> prints "LED", answers 'O'
 *   't' port 240-bytes       -> 'Y', 'Y', prints the port and the bytes (hex), 'E'
 *   'r'                      -> 'Y', a pause, then 'S' + the last 240 bytes sent with 't'
 *                               (zeros before the first) + 'E'
 * Started with -together it answers 'r' with the 'Y' and the frame in one write;
 * with -cut it stops halfway through the frame.
 */
#define _GNU_SOURCE
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>

#define COMMAND_SIZE 240

static int master;

static unsigned char get(void)
{
	unsigned char c;
	while (read(master, &c, 1) != 1)
		usleep(10000); /* no program on the line yet */
	return c;
}

static void put(const void *buf, size_t n)
{
	if (write(master, buf, n) != (ssize_t)n)
		perror("write");
}

int main(int argc, char **argv)
{
	const char *mode = argc > 1 ? argv[1] : "";
	unsigned char data[COMMAND_SIZE] = { 0 }, frame[COMMAND_SIZE + 3];
	struct termios tio;
	int slave, i;
	char port;

	master = posix_openpt(O_RDWR | O_NOCTTY);
	if (master < 0 || grantpt(master) < 0 || unlockpt(master) < 0) {
		perror("posix_openpt");
		return 1;
	}
	/* kept open, so the line stays usable after the program closes it */
	slave = open(ptsname(master), O_RDWR | O_NOCTTY);
	tcgetattr(slave, &tio);
	cfmakeraw(&tio);
	tcsetattr(slave, TCSANOW, &tio);

	setvbuf(stdout, NULL, _IOLBF, 0);
	printf("%s\n", ptsname(master));

	for (;;) {
		switch (get()) {
		case 'i':
			printf("LED\n");
			put("O", 1);
			break;
		case 't':
			put("Y", 1);
			port = get();
			put("Y", 1);
			for (i = 0; i < COMMAND_SIZE; i++)
				data[i] = get();
			printf("send port %c:", port);
			for (i = 0; i < COMMAND_SIZE; i++)
				printf(" %02x", data[i]);
			printf("\n");
			put("E", 1);
			break;
		case 'r':
			frame[0] = 'Y';
			frame[1] = 'S';
			memcpy(frame + 2, data, COMMAND_SIZE);
			frame[COMMAND_SIZE + 2] = 'E';
			if (!strcmp(mode, "-together")) {
				put(frame, sizeof frame);
			} else {
				put(frame, 1);
				usleep(200000);
				put(frame + 1, strcmp(mode, "-cut") ? sizeof frame - 1 : COMMAND_SIZE / 2);
			}
			printf("receive\n");
			break;
		}
	}
}
