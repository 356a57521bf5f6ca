/*
 * Runs a serial-port data loader behind a Windows Forms window: Main starts the form, and the
 * static functions here work on raw DlConfig, Serial and DlInterface memory addressed by byte
 * offsets. A DlInterface begins with a Serial block holding the port, baud rate, open flag, Hex
 * ASCII flag, handle and two OVERLAPPED structs, and adds command, response and message buffers
 * plus state fields. DlInterfaceQueueCommand fills the command and sets state 7; repeated
 * DlInterfaceProcess calls then send it and poll for the expected response. DownloadFile instead
 * sends each file line at once as a checksummed 37-byte block. Sends and receives do nothing until
 * SerialOpen has succeeded.
 */
using DataLoader;
using Microsoft.VisualC;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// All members are static, and each object function takes its instance as a raw pointer and reads
/// fields at fixed byte offsets, so every function touching the same struct must agree on those
/// offsets.
/// </summary>
internal class Module
{
	/// <summary>
	/// The msvcrt imports supply the C file and string routines used by the config reader, the
	/// download path and the interface; the kernel32 imports supply the serial port and event
	/// calls.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt")]
	public unsafe static extern int fclose(_iobuf* _File);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt")]
	public unsafe static extern int atoi(sbyte* _Str);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt")]
	public unsafe static extern sbyte* fgets(sbyte* _Dst, int _SizeInBytes, _iobuf* _File);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt")]
	public unsafe static extern _iobuf* fopen(sbyte* _Filename, sbyte* _Mode);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern int fputs(sbyte* _Str, _iobuf* _File);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern sbyte* strncpy(sbyte* _Destination, sbyte* _Source, uint _Count);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt")]
	public unsafe static extern uint strlen(sbyte* _Str);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt")]
	public unsafe static extern int strncmp(sbyte* _Str1, sbyte* _Str2, uint _MaxCount);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32")]
	public unsafe static extern void* @new(uint _Size);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void dk();

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void dl();

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt")]
	public unsafe static extern void* memset(void* _Dst, int _Val, uint _Size);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32")]
	public unsafe static extern int SetCommState(void* Handle, _DCB* Dcb);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32")]
	public unsafe static extern int GetCommState(void* Handle, _DCB* Dcb);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32")]
	public unsafe static extern int CloseHandle(void* hObject);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32")]
	public static extern uint GetLastError();

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32")]
	public unsafe static extern int SetupComm(void* Handle, uint Inqueue, uint OutQueue);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32")]
	public unsafe static extern void* CreateEventA(_SECURITY_ATTRIBUTES* lpEventAttributes, int bManualReset, int bInitialState, sbyte* lpName);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32")]
	public unsafe static extern int SetCommTimeouts(void* Handle, _COMMTIMEOUTS* Timeouts);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32")]
	public unsafe static extern void* CreateFileA(sbyte* lpFileName, uint dwDesiredAccess, uint dwShareMode, _SECURITY_ATTRIBUTES* lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, void* hTempleteFile);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32")]
	public unsafe static extern int ClearCommError(void* hFile, uint* lpErrors, _COMSTAT* lpStat);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern uint WaitForSingleObject(void* hHandle, uint dwMilliseconds);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32")]
	public unsafe static extern int ReadFile(void* hFile, void* lpBuffer, uint nNumberOfBytesToRead, uint* lpNumberOfBytesRead, _OVERLAPPED* lpOverlapped);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32")]
	public unsafe static extern int GetOverlappedResult(void* hFile, _OVERLAPPED* lpOverlapped, uint* lpNumberOfBytesTransferred, int bWait);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32")]
	public unsafe static extern int WriteFile(void* hFile, void* lpBuffer, uint nNumberOfBytesToWrite, uint* lpNumberOfBytesWritten, _OVERLAPPED* lpOverlapped);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern uint _WinMainCRTStartup();

	/// <summary>
	/// 19200 baud, unless a line BaudRate=N in DataLoader.cfg in the current folder gives another.
	/// </summary>
	public unsafe static void DlConfigCtor(DlConfig* thisPtr)
	{
		*(int*)((byte*)thisPtr + 4) = 19200;
		// fgets reads at most 79 characters per call into this 80-byte buffer, so a longer config
		// line arrives in pieces and each later piece is matched on its own.
		sbyte* line = stackalloc sbyte[80];
		fixed (byte* fileName = Encoding.ASCII.GetBytes("DataLoader.cfg\0"), mode = Encoding.ASCII.GetBytes("r\0"), key = Encoding.ASCII.GetBytes("BaudRate=\0"))
		{
			_iobuf* file = Module.fopen((sbyte*)fileName, (sbyte*)mode);
			if (file != null)
			{
				while (Module.fgets(line, 80, file) != null)
				{
					// Only lines starting with the 9 characters BaudRate= count. Each match
					// overwrites the last, so the final such line wins, and atoi yields 0 when no
					// digits follow.
					if (Module.strncmp(line, (sbyte*)key, 9u) == 0)
					{
						*(int*)((byte*)thisPtr + 4) = Module.atoi(line + 9);
					}
				}
				// The file is closed only when it was opened; a missing file leaves the 19200
				// default.
				Module.fclose(file);
			}
		}
	}

	public unsafe static int DlConfigGetBaudRate(DlConfig* thisPtr)
	{
		// Offset 4 is where DlConfigCtor stored the default or configured rate.
		int result = *(int*)((byte*)thisPtr + 4);
		return result;
	}

	/// <summary>
	/// Its Serial with the defaults, and the rest zero: idle, no command, no message.
	/// </summary>
	[SpecialName]
	public unsafe static DlInterface* DlInterfaceCtor(DlInterface* thisPtr)
	{
		// The Serial block fills offsets 0 to 55, so the interface's own fields start at 56.
		SerialCtor((Serial*)thisPtr);
		// 1024 bytes from 56 reach offset 1079, the end of the countdown at 1078. This clears the
		// command buffer (56), the response buffer (356), the message (956) and every state field.
		Module.memset((byte*)thisPtr + 56, 0, 1024u);
		return thisPtr;
	}

	public unsafe static sbyte* DlInterfaceGetMessage(DlInterface* thisPtr)
	{
		// Returns a pointer into the interface, not a copy, so the caller sees any later message.
		sbyte* result = (sbyte*)((byte*)thisPtr + 956);
		return result;
	}

	public unsafe static void DlInterfaceSetMessage(DlInterface* thisPtr, string message)
	{
		// At most 105 characters are kept, so the terminator lands no later than 956 + 105 = 1061,
		// just before the command length at 1062. Each character is cut to its low byte.
		int i = 0;
		for (; i < message.Length && i < 105; i++)
		{
			*((byte*)thisPtr + 956 + i) = (byte)message[i];
		}
		*((byte*)thisPtr + 956 + i) = 0;
	}

	/// <summary>
	/// Called every 10 ms. State 7 sends the queued command (converted from hex text with Hex ASCII
	/// on) and goes to 8; state 8 reads until the good response arrives or the timeout runs out.
	/// </summary>
	public unsafe static void DlInterfaceProcess(DlInterface* thisPtr)
	{
		// Offset 1064 is the state: 7 means a command is queued, 8 means it is waiting for the
		// response, and 0 is set once either ends.
		if (*(short*)((byte*)thisPtr + 1064) == 7)
		{
			if (!SerialIsOpen((Serial*)thisPtr))
			{
				// Clearing the busy flag at 1067 and the state ends the command without sending
				// it.
				DlInterfaceSetMessage(thisPtr, "Port not open");
				*(sbyte*)((byte*)thisPtr + 1067) = 0;
				*(short*)((byte*)thisPtr + 1064) = 0;
				return;
			}
			// Drains up to 600 bytes already waiting into the response area, so old input is not
			// matched. The received count at 1072 is still 0, so later reads overwrite these
			// bytes.
			SerialRead((Serial*)thisPtr, (byte*)thisPtr + 356, 600u);
			*(byte*)((byte*)thisPtr + 56 + *(ushort*)((byte*)thisPtr + 1062)) = 0;
			// With Hex ASCII off, the raw length is sent. The zero just written at 56 + length
			// marks where the hex conversion stops.
			ushort length = *(ushort*)((byte*)thisPtr + 1062);
			if (SerialGetHexAsciiFlag((Serial*)thisPtr))
			{
				// Converts in place: a queued "0A 1b" becomes 2 bytes, 0x0A and 0x1B.
				length = HexAsciiStringToBytes((byte*)thisPtr + 56);
			}
			// SerialWrite waits for the write to finish; the state then moves to 8 for polling.
			SerialWrite((Serial*)thisPtr, (byte*)thisPtr + 56, length);
			*(short*)((byte*)thisPtr + 1064) = 8;
		}
		else if (*(short*)((byte*)thisPtr + 1064) == 8)
		{
			// Appends to what earlier passes received, never past the 600-byte area. Once count
			// reaches 600, each read asks for 0 bytes and gets none.
			int count = *(int*)((byte*)thisPtr + 1072);
			count += (int)SerialRead((Serial*)thisPtr, (byte*)thisPtr + 356 + count, (uint)(600 - count));
			*(int*)((byte*)thisPtr + 1072) = count;
			short goodLength = *(short*)((byte*)thisPtr + 1076);
			// Tries the expected text at every start offset that still fits: with goodLength 2 and
			// count 5, i runs from 0 to 3. A goodLength of 0 matches at i = 0 on the first pass.
			for (int i = 0; i + goodLength <= count; i++)
			{
				// Offset 1068 holds the address of the caller's expected-response string. It is
				// read here on every pass, not copied, so the string must outlive the command.
				if (Module.strncmp((sbyte*)thisPtr + 356 + i, (sbyte*)(*(int*)((byte*)thisPtr + 1068)), (uint)goodLength) == 0)
				{
					// Success sets the done flag at 1066 and returns to idle.
					DlInterfaceSetMessage(thisPtr, "OK");
					*(sbyte*)((byte*)thisPtr + 1066) = 1;
					*(sbyte*)((byte*)thisPtr + 1067) = 0;
					*(short*)((byte*)thisPtr + 1064) = 0;
					return;
				}
			}
			*(short*)((byte*)thisPtr + 1078) = (short)(*(ushort*)((byte*)thisPtr + 1078) - 1);
			// Each pass without a match spends one unit of the countdown at 1078. A countdown
			// queued as 0 wraps to 65535 on its first pass instead of ending.
			if (*(ushort*)((byte*)thisPtr + 1078) == 0)
			{
				// The done flag stays 0 here, so 1066 is what tells a timeout from success.
				DlInterfaceSetMessage(thisPtr, "Timeout");
				*(sbyte*)((byte*)thisPtr + 1067) = 0;
				*(short*)((byte*)thisPtr + 1064) = 0;
			}
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe static bool DlInterfaceQueueCommand(DlInterface* thisPtr, byte* stringPtr, byte* goodResponsePtr, ushort timeout)
	{
		bool result;
		// Nothing in the interface changes when either pointer is null.
		if (stringPtr == null)
		{
			result = false;
		}
		else if (goodResponsePtr == null)
		{
			result = false;
		}
		else
		{
			*(short*)((byte*)thisPtr + 1062) = 0;
			// Copies until the terminator or 300 bytes, the room between 56 and the response
			// buffer at 356. Longer text is cut at 300, and the copied count is kept in 1062.
			while (*(ushort*)((byte*)thisPtr + 1062) < 300u)
			{
				if (*(stringPtr + *(ushort*)((byte*)thisPtr + 1062)) == 0)
				{
					break;
				}
				*(byte*)((byte*)thisPtr + 56 + *(ushort*)((byte*)thisPtr + 1062)) = *(stringPtr + *(ushort*)((byte*)thisPtr + 1062));
				*(short*)((byte*)thisPtr + 1062) = (short)(*(ushort*)((byte*)thisPtr + 1062) + 1u);
			}
			*(short*)((byte*)thisPtr + 1064) = 7;
			*(sbyte*)((byte*)thisPtr + 1066) = 0;
			*(sbyte*)((byte*)thisPtr + 1067) = 1;
			*(int*)((byte*)thisPtr + 1068) = (int)goodResponsePtr;
			*(int*)((byte*)thisPtr + 1072) = 0;
			*(short*)((byte*)thisPtr + 1076) = (short)Module.strlen((sbyte*)goodResponsePtr);
			*(ushort*)((byte*)thisPtr + 1078) = timeout;
			// By here the state is 7 for the next DlInterfaceProcess call, done is 0, busy is 1,
			// the received count is 0, and the expected string's length has been measured once
			// with strlen.
			result = true;
		}
		return result;
	}

	public unsafe static byte DlChecksum(byte* bufferPtr, ushort bufferLength)
	{
		byte result;
		// A null buffer gives 0, the same result as an all-zero buffer.
		if (bufferPtr == null)
		{
			result = 0;
		}
		else
		{
			// The sum wraps modulo 256: bytes 0xF0 and 0x20 add to 0x110, of which 0x10 is kept.
			byte sum = 0;
			for (ushort i = 0; i < bufferLength; i++)
			{
				sum = (byte)(sum + *(bufferPtr + i));
			}
			result = sum;
		}
		return result;
	}

	/// <summary>
	/// Copies exactly 36 payload bytes, appends their additive checksum, and returns 37. Any other
	/// length or a null pointer returns 0 with the buffer untouched, so callers must treat 0 as
	/// failure.
	/// </summary>
	public unsafe static ushort DownloadCreateDataBlock(byte* bufferPtr, byte* dataPtr, ushort dataLength)
	{
		// length counts the bytes written to the buffer; it reaches 36 before the checksum is
		// added.
		ushort length = 0;
		ushort result;
		if (bufferPtr == null)
		{
			result = 0;
		}
		else if (dataPtr == null)
		{
			result = 0;
		}
		else if (dataLength != 36)
		{
			// Only exactly 36 bytes pass: a hex line of 70 digits gives 35 bytes and is refused.
			result = 0;
		}
		else
		{
			for (ushort i = 0; i < 36; i++)
			{
				if (i >= dataLength)
				{
					break;
				}
				*(bufferPtr + length) = *(dataPtr + i);
				length++;
			}
			*(bufferPtr + length) = DlChecksum(bufferPtr, length);
			// The checksum byte counts once, giving 36 + 1 = 37.
			length++;
			result = length;
		}
		return result;
	}

	/// <summary>
	/// Sends each line of hex text in the file as a data block; a line that is not 36 bytes stops it.
	/// </summary>
	public unsafe static void DownloadFile(DlInterface* thisPtr, sbyte* fileName)
	{
		// Unlike the queued-command path, each block goes out immediately, without waiting for any
		// response.
		if (!SerialIsOpen((Serial*)thisPtr))
		{
			DlInterfaceSetMessage(thisPtr, "Port not open");
			return;
		}
		// Each fgets call reads up to 255 characters. The 36 bytes need 72 hex digits, and the
		// conversion drops separators and the line break.
		byte* line = stackalloc byte[256];
		// 36 data bytes plus one checksum byte.
		byte* block = stackalloc byte[37];
		_iobuf* file;
		fixed (byte* mode = Encoding.ASCII.GetBytes("r\0"))
		{
			file = Module.fopen(fileName, (sbyte*)mode);
		}
		int blocks = 0;
		// A file that fails to open skips the loop, and the result is reported as Sent 0 blocks.
		while (file != null && Module.fgets((sbyte*)line, 256, file) != null)
		{
			// The line is converted in place, then copied with its checksum into block.
			ushort blockLength = DownloadCreateDataBlock(block, line, HexAsciiStringToBytes(line));
			if (blockLength == 0)
			{
				Module.fclose(file);
				// The number is blocks sent plus one, which is the failing file line when every
				// earlier line was sent. Blocks already written stay sent.
				DlInterfaceSetMessage(thisPtr, "Line " + (blocks + 1) + " is not 36 bytes");
				return;
			}
			// blocks counts each block handed to SerialWrite.
			SerialWrite((Serial*)thisPtr, block, blockLength);
			blocks++;
		}
		if (file != null)
		{
			Module.fclose(file);
		}
		DlInterfaceSetMessage(thisPtr, "Sent " + blocks + " blocks");
	}

	[STAThread]
	public unsafe static void Main()
	{
		// Passes no instance, previous instance or command line, and 1 as the show value; WinMain
		// uses none of them.
		WinMain(null, null, null, 1);
	}

	public unsafe static int WinMain(HINSTANCE__* hInstance, HINSTANCE__* hPrevInstance, sbyte* lpCmdLine, int nCmdShow)
	{
		// Windows Forms needs a single-threaded apartment on its UI thread; the STAThread
		// attribute on Main normally provides it already.
		if (Thread.CurrentThread.ApartmentState != ApartmentState.STA)
			Thread.CurrentThread.ApartmentState = ApartmentState.STA;
		// Blocks until the main form closes; the result is always 0.
		Application.Run(new Form1());
		int result = 0;
		return result;
	}

	/// <summary>
	/// Sets the defaults: port 1, 19200 baud, closed, Hex ASCII off and no handle. The two 20-byte
	/// OVERLAPPED areas at 16 (reads) and 36 (writes) are zeroed, which clears their event handles
	/// at 32 and 52.
	/// </summary>
	[SpecialName]
	public unsafe static Serial* SerialCtor(Serial* thisPtr)
	{
		*(int*)thisPtr = 1;
		*(int*)((byte*)thisPtr + 4) = 19200;
		*(sbyte*)((byte*)thisPtr + 8) = 0;
		*(sbyte*)((byte*)thisPtr + 9) = 0;
		*(int*)((byte*)thisPtr + 12) = 0;
		Module.memset((byte*)thisPtr + 16, 0, 20u);
		Module.memset((byte*)thisPtr + 36, 0, 20u);
		return thisPtr;
	}

	public unsafe static void SerialDtor(Serial* thisPtr)
	{
		// SerialClose acts only on an open port, so this does nothing for a closed one.
		SerialClose(thisPtr);
	}

	/// <summary>
	/// Only stores the number; an open port keeps its current handle until it is closed and
	/// reopened.
	/// </summary>
	public unsafe static void SerialSetPort(Serial* thisPtr, int* portValue)
	{
		*(int*)thisPtr = *portValue;
	}

	public unsafe static int SerialGetPort(Serial* thisPtr)
	{
		int result = *(int*)((byte*)thisPtr + 0);
		return result;
	}

	public unsafe static int SerialGetBaudRate(Serial* thisPtr)
	{
		int result = *(int*)((byte*)thisPtr + 4);
		return result;
	}

	/// <summary>
	/// Copies the flag's byte to offset 9, which DlInterfaceProcess reads when sending.
	/// </summary>
	public unsafe static void SerialSetHexAsciiFlag(Serial* thisPtr, bool* hexAsciiFlagValue)
	{
		*(byte*)((byte*)thisPtr + 9) = *(byte*)hexAsciiFlagValue;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe static bool SerialGetHexAsciiFlag(Serial* thisPtr)
	{
		byte result = *(byte*)((byte*)thisPtr + 9);
		return result != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe static bool SerialIsOpen(Serial* thisPtr)
	{
		byte result = *(byte*)((byte*)thisPtr + 8);
		return result != 0;
	}

	public unsafe static void SerialClose(Serial* thisPtr)
	{
		// Needs both the open flag and a handle. The events at 32 and 52 are closed before the
		// port handle.
		if (*(byte*)((byte*)thisPtr + 8) != 0 && *(int*)((byte*)thisPtr + 12) != 0)
		{
			if (*(int*)((byte*)thisPtr + 32) != 0)
			{
				Module.CloseHandle((void*)(*(int*)((byte*)thisPtr + 32)));
			}
			if (*(int*)((byte*)thisPtr + 52) != 0)
			{
				Module.CloseHandle((void*)(*(int*)((byte*)thisPtr + 52)));
			}
			if (*(int*)((byte*)thisPtr + 12) != 0)
			{
				Module.CloseHandle((void*)(*(int*)((byte*)thisPtr + 12)));
			}
			*(int*)((byte*)thisPtr + 12) = 0;
			*(sbyte*)((byte*)thisPtr + 8) = 0;
		}
	}

	/// <summary>
	/// Opens COMn (n the port at offset 0) for overlapped I/O at the baud rate, 8N1, with reads that
	/// return at once, and an event for each OVERLAPPED. Any failing call closes the port handle and
	/// returns false.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe static bool SerialOpen(Serial* thisPtr, int baudRate)
	{
		// Holds three letters, one port character and a terminator. Only one character is written
		// for the port, so only ports 0 to 9 give a digit.
		sbyte* portName = stackalloc sbyte[5];
		*portName = 67;
		*(portName + 1) = 79;
		*(portName + 2) = 77;
		*(portName + 3) = (sbyte)(48 + *(int*)thisPtr);
		*(portName + 4) = 0;
		// Requests read and write access with no sharing, opens an existing device only, and uses
		// overlapped I/O; a return of -1 means failure.
		void* handle = Module.CreateFileA(portName, 3221225472u, 0u, null, 3u, 1073741824u, null);
		if (handle == (void*)(-1))
		{
			return false;
		}
		_DCB dcb;
		_COMMTIMEOUTS timeouts;
		// ReadIntervalTimeout set to all ones, with the other timeouts zero, makes ReadFile return
		// at once with whatever is queued.
		Module.memset(&timeouts, 0, 20u);
		*(int*)(&timeouts) = -1;
		// Each step runs only if the one before succeeded, so ok ends as 0 at the first failure.
		// The input and output queues are 1024 bytes each.
		int ok = Module.SetupComm(handle, 1024u, 1024u);
		if (ok != 0)
		{
			ok = Module.GetCommState(handle, &dcb);
		}
		// DCB offsets 4, 18, 19 and 20 are BaudRate, ByteSize, Parity and StopBits, giving 8 data
		// bits, no parity and one stop bit. All other settings keep the values from GetCommState.
		if (ok != 0)
		{
			*(int*)((byte*)(&dcb) + 4) = baudRate;
			*((byte*)(&dcb) + 18) = 8;
			*((byte*)(&dcb) + 19) = 0;
			*((byte*)(&dcb) + 20) = 0;
			ok = Module.SetCommState(handle, &dcb);
		}
		if (ok != 0)
		{
			ok = Module.SetCommTimeouts(handle, &timeouts);
		}
		// Manual-reset, initially unsignaled events go into the hEvent slot of each OVERLAPPED, at
		// 16 + 16 = 32 and 36 + 16 = 52.
		if (ok != 0)
		{
			*(int*)((byte*)thisPtr + 32) = (int)Module.CreateEventA(null, 1, 0, null);
			*(int*)((byte*)thisPtr + 52) = (int)Module.CreateEventA(null, 1, 0, null);
			ok = ((*(int*)((byte*)thisPtr + 32) != 0 && *(int*)((byte*)thisPtr + 52) != 0) ? 1 : 0);
		}
		if (ok == 0)
		{
			Module.CloseHandle(handle);
			return false;
		}
		*(int*)((byte*)thisPtr + 12) = (int)handle;
		*(int*)((byte*)thisPtr + 4) = baudRate;
		*(sbyte*)((byte*)thisPtr + 8) = 1;
		// The handle, rate and open flag are stored only after every step succeeds, so
		// SerialIsOpen is true only for a fully set up port.
		return true;
	}

	/// <summary>
	/// Writes the bytes and returns how many went out; nothing when the port is not open.
	/// </summary>
	public unsafe static uint SerialWrite(Serial* thisPtr, byte* buffer, uint length)
	{
		uint written = 0u;
		if (*(byte*)((byte*)thisPtr + 8) != 0)
		{
			void* handle = (void*)(*(int*)((byte*)thisPtr + 12));
			// Writes use the OVERLAPPED at 36 and reads use the one at 16, each with its own
			// event.
			_OVERLAPPED* overlapped = (_OVERLAPPED*)((byte*)thisPtr + 36);
			// 997 is ERROR_IO_PENDING. Waiting with bWait set to 1 blocks until the write
			// completes, so written holds the final count.
			if (Module.WriteFile(handle, buffer, length, &written, overlapped) == 0 && Module.GetLastError() == 997)
			{
				Module.GetOverlappedResult(handle, overlapped, &written, 1);
			}
		}
		return written;
	}

	/// <summary>
	/// Reads at most size of the bytes already received and returns how many; nothing when the port
	/// is not open.
	/// </summary>
	public unsafe static uint SerialRead(Serial* thisPtr, byte* buffer, uint size)
	{
		uint received = 0u;
		if (*(byte*)((byte*)thisPtr + 8) != 0)
		{
			void* handle = (void*)(*(int*)((byte*)thisPtr + 12));
			_OVERLAPPED* overlapped = (_OVERLAPPED*)((byte*)thisPtr + 16);
			uint errors;
			_COMSTAT status;
			// ClearCommError fills COMSTAT, whose offset 4 is cbInQue, the number of bytes waiting
			// in the input queue.
			Module.ClearCommError(handle, &errors, &status);
			uint waiting = *(uint*)((byte*)(&status) + 4);
			// With 50 bytes waiting and size 20, 20 are read; the rest stays queued for the next
			// call.
			if (waiting > size)
			{
				waiting = size;
			}
			// No read is issued when nothing is waiting, so the call returns 0 without blocking.
			if (waiting != 0 && Module.ReadFile(handle, buffer, waiting, &received, overlapped) == 0 && Module.GetLastError() == 997)
			{
				Module.GetOverlappedResult(handle, overlapped, &received, 1);
			}
		}
		return received;
	}

	public unsafe static byte HexAsciiToByte(byte* hexAsciiHigh, byte* hexAsciiLow)
	{
		// A character outside 0-9, A-F and a-f adds nothing for its nibble. For example, '3' and
		// 'F' give 3 * 16 + 15 = 63.
		byte value = 0;
		if (*hexAsciiHigh >= 48 && *hexAsciiHigh <= 57)
		{
			value = (byte)((*hexAsciiHigh - 48u) * 16u);
		}
		else if (*hexAsciiHigh >= 65 && *hexAsciiHigh <= 70)
		{
			value = (byte)((*hexAsciiHigh + 10u - 65u) * 16u);
		}
		else if (*hexAsciiHigh >= 97 && *hexAsciiHigh <= 102)
		{
			value = (byte)((*hexAsciiHigh + 10u - 97u) * 16u);
		}
		if (*hexAsciiLow >= 48 && *hexAsciiLow <= 57)
		{
			value = (byte)(value + (*hexAsciiLow - 48u));
		}
		else if (*hexAsciiLow >= 65 && *hexAsciiLow <= 70)
		{
			value = (byte)(value + (*hexAsciiLow + 10u - 65u));
		}
		else if (*hexAsciiLow >= 97 && *hexAsciiLow <= 102)
		{
			value = (byte)(value + (*hexAsciiLow + 10u - 97u));
		}
		return value;
	}

	/// <summary>
	/// Converts hex text to bytes in place and returns the byte count. The first pass keeps only
	/// 0-9, A-F and a-f, so spaces and separators are discarded. Writing back into
	/// the same buffer works because the write index never passes the read index.
	/// </summary>
	public unsafe static ushort HexAsciiStringToBytes(byte* stringPtr)
	{
		ushort readIndex = 0;
		ushort writeIndex = 0;
		while (*(stringPtr + readIndex) != 0)
		{
			byte c = *(stringPtr + readIndex);
			if ((c >= 48 && c <= 57) || (c >= 65 && c <= 70) || (c >= 97 && c <= 102))
			{
				*(stringPtr + writeIndex) = c;
				writeIndex += 1;
			}
			readIndex += 1;
		}
		// An odd digit count drops the last digit: 5 digits give hexLength 4 and 2 bytes.
		ushort hexLength = (ushort)(writeIndex & 65534u);
		readIndex = 0;
		writeIndex = 0;
		// For example, "12 ab\n" is compacted to "12ab", then becomes 0x12 and 0xAB, returning 2.
		// Bytes after the result keep their old values, and no terminator is added.
		while (readIndex < hexLength)
		{
			*(stringPtr + writeIndex) = HexAsciiToByte(stringPtr + readIndex, stringPtr + readIndex + 1);
			writeIndex += 1;
			readIndex += 2;
		}
		ushort result = writeIndex;
		return result;
	}
}
