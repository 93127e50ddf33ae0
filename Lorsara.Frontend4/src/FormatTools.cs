/*
 * Maps each pixel Format value to the number of bytes one element occupies, as an extension method
 * callable as fmt.SizeInBytes(). Uncompressed formats return channel count times per-channel byte
 * width. Block-compressed formats and any value not listed throw, so callers must check for
 * compression before asking for a per-element size.
 */
using System;

namespace Lorsara.Frontend4 {
	public static class FormatTools
    {
        /// <summary>
        /// Example: RGBA_16_16_16_16_Float is 2 bytes per channel times 4 channels, giving 8.
        /// </summary>
        public static uint SizeInBytes(this Format fmt)
        {
            switch (fmt)
            {
                // The 8-bit families (Int, UInt, their Normalize variants and Typeless) take one
                // byte per channel, so the result equals the channel count, 1 to 4.
                case Format.R_8_Int: return 1;
                case Format.RG_8_8_Int: return 2;
                case Format.RGB_8_8_8_Int: return 3;
                case Format.RGBA_8_8_8_8_Int: return 4;
                case Format.R_8_UInt: return 1;
                case Format.RG_8_8_UInt: return 2;
                case Format.RGB_8_8_8_UInt: return 3;
                case Format.RGBA_8_8_8_8_UInt: return 4;
                case Format.R_8_Int_Normalize: return 1;
                case Format.RG_8_8_Int_Normalize: return 2;
                case Format.RGB_8_8_8_Int_Normalize: return 3;
                case Format.RGBA_8_8_8_8_Int_Normalize: return 4;
                case Format.R_8_UInt_Normalize: return 1;
                case Format.RG_8_8_UInt_Normalize: return 2;
                case Format.RGB_8_8_8_UInt_Normalize: return 3;
                case Format.RGBA_8_8_8_8_UInt_Normalize: return 4;
                case Format.R_8_Typeless: return 1;
                case Format.RG_8_8_Typeless: return 2;
                case Format.RGB_8_8_8_Typeless: return 3;
                case Format.RGBA_8_8_8_8_Typeless: return 4;
                // Alpha-only and luminance-only formats are one channel, so one byte; LA holds two
                // channels, so two bytes.
                case Format.A_8_UInt_Normalize: return 1;
                case Format.L_8_UInt_Normalize: return 1;
                case Format.LA_8_8_UInt_Normalize: return 2;
                // The 16-bit families are written as 2 times the channel count, e.g.
                // RGB_16_16_16_Int gives 2 * 3 = 6.
                case Format.R_16_Int: return 2;
                case Format.RG_16_16_Int: return 2 * 2;
                case Format.RGB_16_16_16_Int: return 2 * 3;
                case Format.RGBA_16_16_16_16_Int: return 2 * 4;
                case Format.R_16_Int_Normalize: return 2;
                case Format.RG_16_16_Int_Normalize: return 2 * 2;
                case Format.RGB_16_16_16_Int_Normalize: return 2 * 3;
                case Format.RGBA_16_16_16_16_Int_Normalize: return 2 * 4;
                case Format.R_16_UInt: return 2;
                case Format.RG_16_16_UInt: return 2 * 2;
                case Format.RGB_16_16_16_UInt: return 2 * 3;
                case Format.RGBA_16_16_16_16_UInt: return 2 * 4;
                case Format.R_16_UInt_Normalize: return 2;
                case Format.RG_16_16_UInt_Normalize: return 2 * 2;
                case Format.RGB_16_16_16_UInt_Normalize: return 2 * 3;
                case Format.RGBA_16_16_16_16_UInt_Normalize: return 2 * 4;
                case Format.R_16_Float: return 2;
                case Format.RG_16_16_Float: return 2 * 2;
                case Format.RGB_16_16_16_Float: return 2 * 3;
                case Format.RGBA_16_16_16_16_Float: return 2 * 4;
                case Format.R_16_Typeless: return 2;
                case Format.RG_16_16_Typeless: return 2 * 2;
                case Format.RGB_16_16_16_Typeless: return 2 * 3;
                case Format.RGBA_16_16_16_16_Typeless: return 2 * 4;
                // The 32-bit families use 4 times the channel count, so RGBA_32_32_32_32_Float
                // gives 16 bytes, the largest value returned here.
                case Format.R_32_Float: return 4;
                case Format.RG_32_32_Float: return 4 * 2;
                case Format.RGB_32_32_32_Float: return 4 * 3;
                case Format.RGBA_32_32_32_32_Float: return 4 * 4;
                case Format.R_32_UInt: return 4;
                case Format.RG_32_32_UInt: return 4 * 2;
                case Format.RGB_32_32_32_UInt: return 4 * 3;
                case Format.RGBA_32_32_32_32_UInt: return 4 * 4;
                case Format.R_32_Typeless: return 4;
                case Format.RG_32_32_Typeless: return 4 * 2;
                case Format.RGB_32_32_32_Typeless: return 4 * 3;
                case Format.RGBA_32_32_32_32_Typeless: return 4 * 4;

                // Block-compressed formats store whole blocks rather than single pixels, so there
                // is no per-pixel size and the call throws instead of returning a value.
                case Format.Compressed_BC1:
                case Format.Compressed_BC2:
                case Format.Compressed_BC3:
                case Format.Compressed_BC4:
                case Format.Compressed_BC5:
                case Format.Compressed_ETC:
                    throw new Exception("SizeInBytes invalid for compressed formats");

                // D_32_Float is one 4-byte depth value; DSX_32_8_24 adds 8 + 24 more bits after
                // the 32-bit depth, 8 bytes in total.
                case Format.D_32_Float: return 4;
                case Format.DSX_32_8_24_Float_UInt_Typeless: return 4 + 4;

                // A 24-bit depth and an 8-bit stencil share one 4-byte word.
                case Format.DS_24_8_UInt_Normalize_UInt: return 4;

                // Packed and typeless depth formats: 11 + 11 + 10 and 24 + 8 bits fill 4 bytes,
                // 32 + 8 + 24 bits fill 8.
                case Format.RGB_11_11_10_Float: return 4;
                case Format.RG_24_8_Typeless: return 4;
                case Format.RX_24_8_UInt_Normalize_Typeless: return 4;
                case Format.RGX_32_8_24_Typeless: return 4 + 4;
                case Format.RXX_32_8_24_Float_Typeless: return 4 + 4;
                // Any value not matched above, including an integer cast to Format that names no
                // member, throws a plain Exception rather than returning 0.
                default: throw new Exception("Invalid format enum");
            }
        }

    }

}
