/*
 * Stand-in for the fiscal register's library inposext.dll (the register device itself is not
 * rebuilt): initialize opens a TCP connection to the register's ip:port within timeoutMs and keeps
 * it as the session; closeAll closes it. Mono loads it as libinposext.so beside the caller.
 * Codes: 0 connected, 1 empty serial or ip, 2 bad address, 3 connection failed, 4 timed out.
 */
#include <arpa/inet.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <sys/socket.h>
#include <unistd.h>

static int session = -1;

int closeAll(void)
{
    if (session >= 0)
        close(session);
    session = -1;
    return 0;
}

int initialize(int appId, const char *serialNo, const char *ip, int port, unsigned int timeoutMs)
{
    (void)appId;
    if (serialNo == NULL || *serialNo == '\0' || ip == NULL || *ip == '\0')
        return 1;
    struct sockaddr_in addr = { .sin_family = AF_INET, .sin_port = htons((unsigned short)port) };
    if (port <= 0 || port > 65535 || inet_pton(AF_INET, ip, &addr.sin_addr) != 1)
        return 2;

    closeAll();
    int fd = socket(AF_INET, SOCK_STREAM, 0);
    if (fd < 0)
        return 3;
    fcntl(fd, F_SETFL, fcntl(fd, F_GETFL) | O_NONBLOCK);
    if (connect(fd, (struct sockaddr *)&addr, sizeof addr) != 0) {
        if (errno != EINPROGRESS) {
            close(fd);
            return 3;
        }
        struct pollfd pfd = { .fd = fd, .events = POLLOUT };
        if (poll(&pfd, 1, (int)timeoutMs) != 1) {
            close(fd);
            return 4;
        }
        int error = 0;
        socklen_t len = sizeof error;
        if (getsockopt(fd, SOL_SOCKET, SO_ERROR, &error, &len) != 0 || error != 0) {
            close(fd);
            return 3;
        }
    }
    session = fd;
    return 0;
}
