/*
 * Stand-in for the microcontroller on the serial port (the device is not rebuilt here).
 * Usage: mcu [PORT]  (PORT defaults to COM1)
 * Creates a pseudo-terminal and links it as PORT in the current folder, since Mono opens a port
 * name as a path relative to the working directory. Then, in the frame described in
 * PackUnpack.cs, it sends 100 packets a second with header 0x71, data byte 1 = subcommand 1,
 * data bytes 2 to 6 = five consecutive samples (0 to 240) of the selected wave and data byte 7 = 0.
 * A frame with header 0x71 whose data is 0x80 and an index switches the wave: 0 sine,
 * 1 triangle, 2 square. Each switch is printed. Bytes that nobody reads are dropped, so it never
 * blocks, and it keeps its own end of the terminal open while the program opens and closes it.
 */
#include <fcntl.h>
#include <math.h>
#include <pty.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

#define FRAME_LEN 10
#define PERIOD 100      /* samples per period of the wave */
#define MAX_QUEUED 1000 /* unread bytes kept for the program: one second */

static const char *wave_names[] = { "sine", "triangle", "square" };
static const char *port_name;

static void on_signal(int sig)
{
    unlink(port_name);
    _exit(128 + sig);
}

/* Header, then the top bits of the seven data bytes, the data bytes with their top bit set, and
 * the low seven bits of the sum of bytes 0 to 8, with the top bit set. */
static void pack(uint8_t header, const uint8_t data[7], uint8_t frame[FRAME_LEN])
{
    int sum = frame[0] = header;
    uint8_t top = 0;
    for (int i = 0; i < 7; i++) {
        frame[i + 2] = data[i] | 0x80;
        top |= (uint8_t)((data[i] >> 7) << i);
        sum += frame[i + 2];
    }
    frame[1] = top | 0x80;
    sum += frame[1];
    frame[9] = (uint8_t)(sum | 0x80);
}

static int unpack(const uint8_t frame[FRAME_LEN], uint8_t data[7])
{
    int sum = frame[0] + frame[1];
    for (int i = 0; i < 7; i++) {
        sum += frame[i + 2];
        data[i] = (uint8_t)((frame[i + 2] & 0x7f) | (((frame[1] >> i) & 1) << 7));
    }
    return (sum & 0x7f) == (frame[9] & 0x7f);
}

static uint8_t sample(int wave, int n)
{
    switch (wave) {
    case 1:
        return (uint8_t)(n < PERIOD / 2 ? n * 240 / (PERIOD / 2) : (PERIOD - n) * 240 / (PERIOD / 2));
    case 2:
        return n < PERIOD / 2 ? 240 : 0;
    default:
        return (uint8_t)lround(120 + 120 * sin(2 * M_PI * n / PERIOD));
    }
}

int main(int argc, char **argv)
{
    int master, slave, wave = 0, phase = 0, got = 0, queued;
    char path[64];
    uint8_t in[64], cmd[FRAME_LEN], frame[FRAME_LEN], data[7];
    struct termios tio;
    struct timespec tick = { 0, 10 * 1000 * 1000 };

    port_name = argc > 1 ? argv[1] : "COM1";
    if (openpty(&master, &slave, path, NULL, NULL) != 0) {
        perror("openpty");
        return 1;
    }
    tcgetattr(slave, &tio);
    cfmakeraw(&tio);
    tcsetattr(slave, TCSANOW, &tio);
    fcntl(master, F_SETFL, fcntl(master, F_GETFL) | O_NONBLOCK);
    unlink(port_name);
    if (symlink(path, port_name) != 0) {
        perror("symlink");
        return 1;
    }
    signal(SIGINT, on_signal);
    signal(SIGTERM, on_signal);
    signal(SIGHUP, on_signal);
    printf("mcu: %s -> %s, wave %s\n", port_name, path, wave_names[wave]);
    fflush(stdout);

    for (;;) {
        /* Commands from the program. */
        ssize_t n = read(master, in, sizeof in);
        for (ssize_t i = 0; i < n; i++) {
            if (in[i] < 0x80) {
                cmd[0] = in[i];
                got = 1;
            } else if (got > 0) {
                cmd[got++] = in[i];
                if (got == FRAME_LEN) {
                    got = 0;
                    if (unpack(cmd, data) && cmd[0] == 0x71 && data[0] == 0x80 && data[1] < 3) {
                        wave = data[1];
                        printf("mcu: %s wave %s\n", port_name, wave_names[wave]);
                        fflush(stdout);
                    }
                }
            }
        }

        /* One packet of five samples. */
        data[0] = 1;
        for (int i = 1; i < 6; i++) {
            data[i] = sample(wave, phase);
            phase = (phase + 1) % PERIOD;
        }
        data[6] = 0;
        pack(0x71, data, frame);
        if (ioctl(slave, TIOCINQ, &queued) == 0 && queued > MAX_QUEUED)
            tcflush(slave, TCIFLUSH);
        if (write(master, frame, FRAME_LEN) < 0) {
            /* Nobody reads and the terminal is full: the packet is dropped. */
        }
        nanosleep(&tick, NULL);
    }
}
