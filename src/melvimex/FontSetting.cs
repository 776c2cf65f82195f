#pragma warning disable 1591

using System;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using SDG = System.Drawing;

namespace melvimex {
    // Package Font's Data
    public class FontSetting : IDisposable {
        /// <summary>
        /// This holds the Font, its name and its size together. Set replaces the Font, and
        /// Begin/End switch it into a device context.
        /// </summary>
        protected System.Drawing.Font font;
        protected float size;
        protected String name;
        protected bool is_begin;

        protected unsafe DeviceContext* hdc;
        protected unsafe FontHandle* old_font;

        protected unsafe sbyte* glyph_bitmap;
        protected unsafe uint* d3d_bitmap;

        public unsafe FontSetting() {
            is_begin = false;
            font = null;
            // A 1 MB glyph buffer and a 4 MB buffer of 32-bit values, one for each of 1024x1024
            // pixels. Both are freed by Dispose.
            glyph_bitmap = (sbyte*)Module1.mv(1024 * 1024);
            d3d_bitmap = (uint*)Module1.mv(1024 * 1024 * 4);
        }

        // デストラクタ
        unsafe void release() {
            Module1.fd(d3d_bitmap);
            Module1.fd(glyph_bitmap);
        }

        // release
        unsafe void Dispose_Code() {
            Module1.fd(d3d_bitmap);
            Module1.fd(glyph_bitmap);
        }

        // フォントをセットする。
        public bool Set(String name_, float size_) {
            // Dispose
            if (null != font) {
                font.Dispose();
                font = null;
            }

            font = new System.Drawing.Font(name_, size_);
            name = String.Copy(name_);
            size = size_;

            return true;
        }

        // フォントを使ったレンダリングを開始する
        public unsafe bool Begin() {
            if (null == font) {
                return false;
            }

            hdc = Module1.fh(0);

            // Each Begin creates a new HFONT from the Font. End puts the old one back and deletes
            // the new one.
            IntPtr new_font = font.ToHfont();
            old_font = (FontHandle*)Module1.fh(hdc, new_font.ToPointer());
            is_begin = true;

            return true;
        }

        // ドローイングコンテクストのリストに戻す
        // フォントは削除しない（SetFontで新しいのに切り替えてしまう）
        public unsafe bool End() {
            // End does nothing unless Begin succeeded, and clears is_begin so that IsValid reports
            // false and a second End selects nothing. It deletes the HFONT that Begin made; the
            // Font itself stays until Set or Dispose.
            if (!is_begin) { return false; }

            Module1.DeleteObject(Module1.fh(hdc, (void*)old_font));
            is_begin = false;

            return true;
        }

        // 有効かどうか
        public bool IsValid() { return is_begin; }

        // 文字のサイズ情報を取得
        public float GetHeight(
            [MarshalAs(UnmanagedType.U2)] char code_)       // code of char
        {
            // The result is the line height of the whole font, the same for every code passed in.
            return font.GetHeight();
        }

        public float GetSize() {
            return size;
        }


        // コピー代入演算子
        public virtual unsafe FontSetting op_Assign(FontSetting f_) {
            // The clone is selected into no device context, so the copy is not begun: only f_'s
            // End puts back the font that f_'s Begin replaced.
            this.font = (System.Drawing.Font)f_.font.Clone();
            this.name = f_.name;
            this.size = f_.size;
            this.is_begin = false;
            this.hdc = f_.hdc;
            this.old_font = f_.old_font;
            return this;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool op_Inequality(FontSetting f_) {
            return !@op_Equality(f_);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool op_Equality(FontSetting f_) {
            // This is false whenever this font is null, even if f_.font is also null.
            return this.font != null && this.font.Equals(f_.font);
        }

        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing) {
            if (disposing) {
                Module1.fd(d3d_bitmap);
                Module1.fd(glyph_bitmap);
                if (null != font) {
                    font.Dispose();
                    font = null;
                }
            } else {
                this.release();
            }
        }

        public void Dispose() {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        // DrawCharResult
        public struct DrawResource {
            public Texture tex;
            public Vertex vtx;
            public int pitch;

            public DrawResource(Texture t_, Vertex v_) { tex = t_; vtx = v_; }
        }
    }
}
