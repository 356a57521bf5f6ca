/*
 * xUnit tests that drive Module's serial, command, download, hex and config functions, with a libc
 * pseudo-terminal playing the device. OpenDevice creates the terminal, points the environment
 * variable COM8 at its slave name and opens port 8 through Module, keeping the master in the
 * device field. Received reads from that master whatever the program wrote, and the tests write
 * replies into it. Each test that opens the device closes the master at its end.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

public unsafe class ModuleTests
{
	[DllImport("libc")]
	private static extern int openpty(int* master, int* slave, byte* name, void* termios, void* size);

	[DllImport("libc")]
	private static extern int read(int fd, byte* buffer, int count);

	[DllImport("libc")]
	private static extern int write(int fd, byte[] buffer, int count);

	[DllImport("libc")]
	private static extern int close(int fd);

	private int device;

	/// <summary>A DlInterface whose port COM8 is a pseudo-terminal that the test plays the device on.</summary>
	private DlInterface* OpenDevice()
	{
		int master, slave;
		byte* name = stackalloc byte[64];
		// name receives the slave's path. The null termios and window size leave the defaults.
		openpty(&master, &slave, name, null, null);
		device = master;
		// Port 8 is pointed at the pseudo-terminal through COM8 before SerialOpen runs.
		Environment.SetEnvironmentVariable("COM8", Marshal.PtrToStringAnsi((IntPtr)name));
		DlInterface* dlInterface = Module.DlInterfaceCtor((DlInterface*)Module.@new(1080u));
		int port = 8;
		Module.SerialSetPort((Serial*)dlInterface, &port);
		Assert.True(Module.SerialOpen((Serial*)dlInterface, 9600));
		// The test's own slave handle is no longer needed once the port is open. The master stays
		// open in device.
		close(slave);
		return dlInterface;
	}

	/// <summary>What the program sent to the device, waiting until at least count bytes came.</summary>
	private string Received(int count)
	{
		byte[] buffer = new byte[4096];
		int length = 0;
		fixed (byte* bufferPtr = buffer)
		{
			// read blocks until data arrives and may return fewer bytes than asked, so the loop
			// adds up pieces until count is reached. The result is uppercase dash-separated hex,
			// such as "48-45-4C-4C-4F".
			while (length < count)
			{
				length += read(device, bufferPtr + length, 4096 - length);
			}
		}
		return BitConverter.ToString(buffer, 0, length);
	}

	/// <summary>The text, zero-terminated, in memory from Module.@new as the window's buffers are.</summary>
	private static byte* Native(string text)
	{
		byte* textPtr = (byte*)Module.@new((uint)text.Length + 1u);
		Marshal.Copy(Encoding.ASCII.GetBytes(text), 0, (IntPtr)textPtr, text.Length);
		return textPtr;
	}

	private static string Message(DlInterface* dlInterface)
	{
		return new string(Module.DlInterfaceGetMessage(dlInterface));
	}

	[Fact]
	public void CommandIsSentAndItsGoodResponseAwaited()
	{
		DlInterface* dlInterface = OpenDevice();
		Module.DlInterfaceQueueCommand(dlInterface, Native("HELLO"), Native("OK"), 100);
		// The first Process call sends the queued command, the five ASCII bytes of HELLO.
		Module.DlInterfaceProcess(dlInterface);
		Assert.Equal("48-45-4C-4C-4F", Received(5));
		// The good response is found inside a longer reply: the leading dots and the line ending
		// do not stop OK from matching.
		write(device, Encoding.ASCII.GetBytes("..OK\r\n"), 6);
		Thread.Sleep(100);
		Module.DlInterfaceProcess(dlInterface);
		Assert.Equal("OK", Message(dlInterface));

		// READY arrives before PING is queued and does not satisfy it. With a limit of 3, the
		// message keeps its old OK through three calls and reads Timeout on the fourth, and PING
		// was still sent.
		write(device, Encoding.ASCII.GetBytes("READY"), 5);
		Thread.Sleep(100);
		Module.DlInterfaceQueueCommand(dlInterface, Native("PING"), Native("READY"), 3);
		for (int i = 0; i < 3; i++)
		{
			Module.DlInterfaceProcess(dlInterface);
		}
		Assert.Equal("OK", Message(dlInterface));
		Module.DlInterfaceProcess(dlInterface);
		Assert.Equal("Timeout", Message(dlInterface));
		Assert.Equal("50-49-4E-47", Received(4));

		bool hexAsciiFlag = true;
		Module.SerialSetHexAsciiFlag((Serial*)dlInterface, &hexAsciiFlag);
		// With the hex flag set, the text "41 42" is sent as two bytes instead of five characters.
		Module.DlInterfaceQueueCommand(dlInterface, Native("41 42"), Native("OK"), 100);
		Module.DlInterfaceProcess(dlInterface);
		Assert.Equal("41-42", Received(2));

		Module.SerialClose((Serial*)dlInterface);
		// Once the port is closed, processing a queued command reports Port not open.
		Module.DlInterfaceQueueCommand(dlInterface, Native("HELLO"), Native("OK"), 100);
		Module.DlInterfaceProcess(dlInterface);
		Assert.Equal("Port not open", Message(dlInterface));
		close(device);
	}

	[Fact]
	public void DownloadSendsEachHexLineAsAChecksummedBlock()
	{
		DlInterface* dlInterface = OpenDevice();
		string fileName = Path.GetTempFileName();
		// Two lines of 72 hex digits make two 36-byte blocks. One line is unseparated and ends in
		// CRLF, the other spaces its digits and ends in LF.
		File.WriteAllText(fileName, new string('1', 72) + "\r\n" + string.Concat(Enumerable.Repeat("ff ", 36)) + "\n");
		Module.DownloadFile(dlInterface, (sbyte*)Native(fileName));
		Assert.Equal("Sent 2 blocks", Message(dlInterface));
		string ones = string.Join("-", Enumerable.Repeat("11", 36));
		// Each block is followed by its byte sum modulo 256. For the first, 36 × 0x11 = 612, and
		// 612 − 512 = 100 = 0x64. For the second, 36 × 0xFF = 9180, and 9180 − 35 × 256 = 220 =
		// 0xDC.
		Assert.Equal(ones + "-64-" + string.Join("-", Enumerable.Repeat("FF", 36)) + "-DC", Received(74));
		File.WriteAllText(fileName, new string('1', 72) + "\n1122\n");
		Module.DownloadFile(dlInterface, (sbyte*)Native(fileName));
		// A short second line stops the download with a message naming the line. The first block
		// was already sent, so 37 bytes arrive: 36 data bytes and 0x64.
		Assert.Equal("Line 2 is not 36 bytes", Message(dlInterface));
		Assert.Equal(ones + "-64", Received(37));
		File.Delete(fileName);
		close(device);
	}

	[Fact]
	public void HexTextKeepsBothCasesAndDropsSeparatorsAndAnOddDigit()
	{
		byte* text = Native("1a-2B 3");
		// Conversion happens in place and returns the byte count. 1a and 2B become 0x1A and 0x2B
		// regardless of case, the dash and space are skipped, and the lone trailing 3 is dropped.
		Assert.Equal(2, Module.HexAsciiStringToBytes(text));
		Assert.Equal(0x1A, *text);
		Assert.Equal(0x2B, *(text + 1));
	}

	[Fact]
	public void SerialOpensWritesReadsAndCloses()
	{
		Serial* serial = (Serial*)OpenDevice();
		Assert.True(Module.SerialIsOpen(serial));
		Assert.Equal(9600, Module.SerialGetBaudRate(serial));
		byte* bytes = stackalloc byte[8];
		*bytes = 0x55;
		*(bytes + 1) = 0x0A;
		Assert.Equal(2u, Module.SerialWrite(serial, bytes, 2u));
		Assert.Equal("55-0A", Received(2));
		// With nothing waiting, SerialRead returns 0 instead of blocking.
		Assert.Equal(0u, Module.SerialRead(serial, bytes, 8u));
		write(device, new byte[] { 0x0D, 0x00, 0x7F }, 3);
		Thread.Sleep(100);
		// A read is capped at the requested count: two of the three waiting bytes come now. The
		// next read gets the remaining 0x7F even though it asks for 8.
		Assert.Equal(2u, Module.SerialRead(serial, bytes, 2u));
		Assert.Equal(0x0D, *bytes);
		Assert.Equal(1u, Module.SerialRead(serial, bytes + 2, 8u));
		Assert.Equal(0x7F, *(bytes + 2));
		Module.SerialClose(serial);
		Assert.False(Module.SerialIsOpen(serial));
		Assert.Equal(0u, Module.SerialWrite(serial, bytes, 2u));
		close(device);
	}

	[Fact]
	public void SerialOpenFailsWithNoDeviceBehindThePort()
	{
		Serial* serial = Module.SerialCtor((Serial*)Module.@new(56u));
		int port = 9;
		Module.SerialSetPort(serial, &port);
		// With COM9 unset, port 9 has no device, so opening fails and the port stays closed.
		Environment.SetEnvironmentVariable("COM9", null);
		Assert.False(Module.SerialOpen(serial, 19200));
		Assert.False(Module.SerialIsOpen(serial));
	}

	[Fact]
	public void DlConfigReadsBaudRateFromDataLoaderCfgInTheCurrentFolder()
	{
		string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		Directory.CreateDirectory(folder);
		string before = Environment.CurrentDirectory;
		DlConfig* dlConfig = (DlConfig*)Module.@new(8u);
		try
		{
			Environment.CurrentDirectory = folder;
			Module.DlConfigCtor(dlConfig);
			// With no DataLoader.cfg in the current folder, the rate is 19200. After the file is
			// written, a second constructor call on the same memory reads BaudRate=9600 and passes
			// over the # line.
			Assert.Equal(19200, Module.DlConfigGetBaudRate(dlConfig));
			File.WriteAllText("DataLoader.cfg", "# settings\nBaudRate=9600\n");
			Module.DlConfigCtor(dlConfig);
			Assert.Equal(9600, Module.DlConfigGetBaudRate(dlConfig));
		}
		finally
		{
			// The previous current directory is restored before the temporary folder is deleted.
			Environment.CurrentDirectory = before;
			Directory.Delete(folder, true);
		}
	}
}
