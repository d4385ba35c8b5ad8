/*
 * Stand-in for kernel32.dll's CreateFile, as the Print2PDF web service calls it, for Mono on Linux,
 * where there is no kernel32.dll. Mono maps kernel32.dll to __Internal, so this library is
 * loaded with LD_PRELOAD into the ASP.NET host (start.sh).
 * CreateFile opens the named pipe \\.\pipe\NAME as the Unix socket /tmp/NAME, and leaves its error
 * in errno, which Mono keeps for Marshal.GetLastWin32Error. Mono's FileStream
 * takes only handles that Mono opened itself, so a handle on /dev/null is opened through Mono
 * and the connected socket is put onto its file descriptor.
 */
#include <errno.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <mono/metadata/appdomain.h>
#include <mono/metadata/debug-helpers.h>

void *CreateFile(const char *pipeName, unsigned int access, unsigned int share, void *security, unsigned int disposition, unsigned int flags, void *hTemplate)
{
	struct sockaddr_un addr = { AF_UNIX };
	int sock;

	snprintf(addr.sun_path, sizeof(addr.sun_path), "/tmp/%s", strrchr(pipeName, '\\') + 1);
	sock = socket(AF_UNIX, SOCK_STREAM, 0);
	if (sock < 0 || connect(sock, (struct sockaddr *)&addr, sizeof(addr)) != 0) {
		/* a socket file that nobody listens on is a pipe that does not exist */
		errno = errno == ECONNREFUSED ? ENOENT : errno;
		if (sock >= 0)
			close(sock);
		return (void *)-1;
	}

	/* System.IO.MonoIO.Open(char*, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, FileOptions.None, out error) */
	MonoMethodDesc *desc = mono_method_desc_new("System.IO.MonoIO:Open(char*,System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare,System.IO.FileOptions,System.IO.MonoIOError&)", 1);
	MonoMethod *open = mono_method_desc_search_in_class(desc, mono_class_from_name(mono_get_corlib(), "System.IO", "MonoIO"));
	int mode = 3, fileAccess = 3, fileShare = 3, options = 0, error = 0;
	void *args[] = { (void *)u"/dev/null", &mode, &fileAccess, &fileShare, &options, &error };
	mono_method_desc_free(desc);
	void *handle = *(void **)mono_object_unbox(mono_runtime_invoke(open, NULL, args, NULL));

	dup2(sock, (int)(long)handle);
	close(sock);
	return handle;
}
