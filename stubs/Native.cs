// Stand-in for the native helpers that the plug-ins call: the heap, the screen device context, its
// selected GDI object and the deletion of one, and a pixel buffer laid out as the native vector is.
// Not the real GDI.
using System;
using System.Runtime.InteropServices;

namespace melvimex
{
	public struct DeviceContext
	{
		/// <summary>The GDI object selected into the context.</summary>
		public IntPtr selected;
	}

	public struct FontHandle { }

	/// <summary>A growable byte buffer; the ints at 12 and 16 hold the 32-bit addresses of its first byte and of its end.</summary>
	[StructLayout(LayoutKind.Explicit, Size = 24)]
	public struct PixelBuffer
	{
		[FieldOffset(0)] public IntPtr data;
		[FieldOffset(8)] public int capacity;
		[FieldOffset(12)] public int first;
		[FieldOffset(16)] public int last;
	}

	public static unsafe class Module1
	{
		static DeviceContext* screen;

		/// <summary>Allocates zeroed native memory.</summary>
		public static void* mv(int size)
		{
			byte* p = (byte*)Marshal.AllocHGlobal(size);
			for (int i = 0; i < size; i++) p[i] = 0;
			return p;
		}

		public static void fd(void* p) { Marshal.FreeHGlobal((IntPtr)p); }

		/// <summary>The screen device context (for 0).</summary>
		public static DeviceContext* fh(int window)
		{
			if (screen == null) screen = (DeviceContext*)mv(sizeof(DeviceContext));
			return screen;
		}

		/// <summary>Selects an object into the context and returns the one it replaced.</summary>
		public static void* fh(DeviceContext* hdc, void* obj)
		{
			void* old = (void*)hdc->selected;
			hdc->selected = (IntPtr)obj;
			return old;
		}

		/// <summary>
		/// Deletes a GDI object; as in GDI, one still selected into the context is refused. Under
		/// Mono a Font's HFONT is the Font's own handle, freed with the Font, so nothing is freed here.
		/// </summary>
		public static bool DeleteObject(void* obj)
		{
			return screen == null || screen->selected != (IntPtr)obj;
		}

		/// <summary>Resizes the buffer to size bytes, new bytes set to fill.</summary>
		public static void fh(PixelBuffer* buffer, uint size, sbyte fill)
		{
			int old = buffer->last - buffer->first;
			if (size > buffer->capacity)
			{
				buffer->data = buffer->data == IntPtr.Zero ? Marshal.AllocHGlobal((int)size) : Marshal.ReAllocHGlobal(buffer->data, (IntPtr)size);
				buffer->capacity = (int)size;
			}
			for (int i = old; i < size; i++) ((sbyte*)buffer->data)[i] = fill;
			buffer->first = (int)(long)buffer->data;
			buffer->last = buffer->first + (int)size;
		}

		/// <summary>The address of a byte of the buffer.</summary>
		public static IntPtr fh(PixelBuffer* buffer, uint offset) { return buffer->data + (int)offset; }

		/// <summary>Frees the buffer's bytes.</summary>
		public static void fh(PixelBuffer* buffer)
		{
			if (buffer->data != IntPtr.Zero) Marshal.FreeHGlobal(buffer->data);
			*buffer = new PixelBuffer();
		}

		/// <summary>An index past the end of a buffer.</summary>
		public static void fj() { throw new ArgumentOutOfRangeException(); }
	}

	public static unsafe class NativeHeap
	{
		public static void DestructPixelBuffer(PixelBuffer* buffer) { Module1.fh(buffer); }
		public static void Delete(void* p) { Module1.fd(p); }
	}
}
