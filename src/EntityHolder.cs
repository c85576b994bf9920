/*
 * Three named values; GetTextWriterWrapper is 3 ^ ~2, that is 3 ^ -3, which equals -2.
 */
using System;
using System.Security.Cryptography;
using Convert = System.Convert;

namespace Jalsanix {
	internal enum EntityHolder {
		Render = 1,
		OnPreRender = -1,
		GetTextWriterWrapper = 3^ ~2,
	}
}
