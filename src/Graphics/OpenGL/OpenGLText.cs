/*
 * Draws text in OpenGL by compiling one bitmap display list per character from a GDI font and
 * caching the list ids. Draw sets the raster position, builds lists for any characters not yet
 * cached, then calls the lists in text order. Measure gets pixel extents from GDI on the screen
 * device context and does not use the cache. FreeResources deletes every cached list, and the
 * finalizer only logs a warning if that was not done.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Runtime.InteropServices;

using MeldeRix;
using MeldeRix.Util;

using OpenTK.Graphics.OpenGL;

namespace MeldeRix.Graphics.OpenGL
{
    public class OpenGLText : IGraphicsResource
    {
        private readonly Font font;
        /// <summary>
        /// Filled lazily by BuildFont and emptied only by FreeResources, so each character has at
        /// most one list.
        /// </summary>
        private readonly Dictionary<char, uint> charToDisplayListMap = new Dictionary<char, uint>();

        // http://en.wikipedia.org/wiki/List_of_Unicode_characters
        #region Import
        [DllImport("user32.dll", EntryPoint = "GetDC")]
        private static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
        private static extern bool ReleaseDC(IntPtr hWnd, IntPtr hDC);
        [DllImport("gdi32.dll", EntryPoint = "SelectObject", ExactSpelling = true, SetLastError = true)]
        private static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);
        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        private static extern bool DeleteObject(IntPtr hObject);
        [DllImport("gdi32.dll", EntryPoint = "GetTextExtentPoint32")]
        private static extern bool GetTextExtentPoint32(IntPtr hdc, string lpString, int cbString, out Size lpSize);
        [DllImport("Opengl32.dll", EntryPoint = "wglUseFontBitmapsW")]
        private static extern bool wglUseFontBitmapsW(IntPtr hdc, uint first, uint count, uint listBase);
        #endregion

        const int FIRST = 32;
        const int LAST = UInt16.MaxValue;
        const char WHITESPACE = (char)' ';

        public OpenGLText()
            : this(new Font("Lucida Console", 8.5f, FontStyle.Regular))
        {}
        public OpenGLText(Font font)
        {
            this.font = font;
        }

        /// <summary>
        /// Only reports lists that are still held; it frees nothing itself.
        /// </summary>
        ~OpenGLText()
        {
            if(charToDisplayListMap.Count != 0)
                DebugWin.WriteLine("GLText was not disposed properly");
        }

        public void FreeResources()
        {
            foreach(uint key in charToDisplayListMap.Values)
                GL.DeleteLists(key, 1);

            charToDisplayListMap.Clear();
        }

        public void Draw(Vectorf pos, string text)
        {
            GL.RasterPos3(pos.X, pos.Y, pos.Z);
            CallListsForText(text);
            // Each bitmap in the lists moves the raster position forward, so it is left at the end
            // of the text; this puts it back at the origin.
            GL.RasterPos3(0, 0, 0);
        }

        public Size Measure(string text)
        {
            IntPtr hdc = GetDC(IntPtr.Zero);

            //Hfont
            IntPtr fhandle = font.ToHfont();

            // The previous object is kept so it can be selected back before the font handle is
            // deleted.
            IntPtr xold = SelectObject(hdc, fhandle);

            //------------------------
            Size measure = new Size();
            Size result;
            // If the call fails, the result is the empty Size (0, 0).
            if(GetTextExtentPoint32(hdc, text, text.Length, out result))
                measure = result;

            //------------------------
            SelectObject(hdc, xold);

            DeleteObject(fhandle);
            ReleaseDC(IntPtr.Zero, hdc);

            return measure;
        }

        private void CallListsForText(string text)
        {
            HashSet<char> unknownCharacters = new HashSet<char>();
            // The first pass only collects missing characters; the HashSet means "aaa" builds a
            // single list.
            for(int i = 0; i != text.Length; ++i)
            {
                char chr = CheckChar(text[i]);

                if(!charToDisplayListMap.ContainsKey(chr))
                    unknownCharacters.Add(chr);
            }

            if(unknownCharacters.Count > 0)
                BuildFont(unknownCharacters);

            // Every character now has a list, so the indexer here cannot miss.
            for(int i = 0; i != text.Length; ++i)
            {
                char chr = CheckChar(text[i]);
                GL.CallList(charToDisplayListMap[chr]);
            }
        }

        private char CheckChar(char aChar)
        {
            // Control characters below 32, such as '\n' (10), are drawn as spaces.
            if(aChar < FIRST || aChar > LAST)
                return WHITESPACE;

            return aChar;
        }

        private void BuildFont(HashSet<char> unknownCharacters)
        {
            IntPtr hdc = GetDC(IntPtr.Zero);

            //Hfont
            IntPtr fhandle = font.ToHfont();

            IntPtr xold = SelectObject(hdc, fhandle);

            //------------------------
            foreach(char chr in unknownCharacters)
            {
                // bytes for this character
                uint base1 = (uint)GL.GenLists(1);

                // get the characters
                wglUseFontBitmapsW(hdc, chr, 1, base1);

                // Add cannot see a duplicate here, because only characters missing from the map
                // reach this loop, once each.
                charToDisplayListMap.Add(chr, base1);
            }

            //------------------------
            SelectObject(hdc, xold);

            DeleteObject(fhandle);
            ReleaseDC(IntPtr.Zero, hdc);
        }
    }
}
