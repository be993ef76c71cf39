using System;
using Xunit;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tests {
	public class BulkDataFilterTests {
		[Fact]
		public void Aligns16BitSamplesToTheHighBitAndMinimizes() {
			// 12 bits stored, high bit 13: samples are shifted down by 2 when aligned.
			ushort[] raw = { 0x0004, 0x3FFC };
			BulkDataFilter filter = new BulkDataFilter(raw, 16, 12, 13);
			byte[] aligned = filter.GetBulk(true, false, false);
			Assert.Equal(new byte[] { 0x01, 0x00, 0xFF, 0x0F }, aligned);
		}
	}
}
