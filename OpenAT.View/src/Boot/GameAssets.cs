using System;
using System.Collections.Generic;
using System.IO;
using OpenAT.Formats;
using OpenAT.Sim.Data;
using OpenAT.View.Render;
using UnityEngine;

namespace OpenAT.View.Boot
{
    /// <summary>
    /// Everything the View loads from the user's game install: the GLI picture libraries as
    /// textures, the MCF fonts, the text resources, the raw sounds and the game data. Libraries,
    /// fonts and sounds are read on first use and kept until <see cref="Unload"/>.
    ///
    /// What the install lacks stays out of the way: <see cref="Texture"/> gives the blank
    /// <see cref="Missing"/> placeholder, <see cref="Font"/> a blank font, <see cref="Bitmap"/>
    /// and <see cref="Sound"/> give null, and an absent text resource reads as an empty one.
    /// </summary>
    public sealed class GameAssets
    {
        /// <summary>Where the View finds the fonts and text resources in the install.</summary>
        const string MiscDir = "misc/";
        /// <summary>The install file whose first four bytes give the install's language.</summary>
        const string LanguageFile = "misc/sabbel.dat";

        public readonly GameInstall Install;
        public GameData GameData;
        public readonly TextResource.Language Language;

        /// <summary>The blank picture handed out for anything the install does not have.</summary>
        public readonly Texture2D Missing;

        readonly Dictionary<string, GliLibrary> _libs = new Dictionary<string, GliLibrary>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Texture2D> _textures = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, BitmapFont> _fonts = new Dictionary<string, BitmapFont>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, TextResource> _texts = new Dictionary<string, TextResource>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, AudioClip> _sounds = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
        TextResource _noText;
        bool _baseLetterFallback;

        GameAssets(GameInstall install, TextResource.Language language, GameData data)
        {
            Install = install;
            Language = language;
            GameData = data;
            Missing = new Texture2D(16, 16, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, name = "missing" };
            Missing.LoadRawTextureData(new byte[16 * 16 * 4]);
            Missing.Apply(false, false);
            _baseLetterFallback = PlayerPrefs.GetInt("OpenAT.Opt.BaseLetterFallback", 0) != 0;
        }

        /// <summary>Reads the game data of the install; throws when the install's tables cannot be read.</summary>
        public static GameAssets Load(GameInstall install)
        {
            string langFile = install.Find(LanguageFile);
            var lang = TextResource.InstallLanguage(langFile != null ? File.ReadAllBytes(langFile) : null);
            return new GameAssets(install, lang, GameData.Load(install, lang));
        }

        /// <summary>The UI texts (std_ger.res).</summary>
        public TextResource StdText => GameData?.StdText ?? NoText;
        /// <summary>The dialog texts (dlg_ger.res).</summary>
        public TextResource DialogText => GameData?.DialogText ?? NoText;

        TextResource NoText => _noText ??= new TextResource { Lang = Language };

        /// <summary>A further text resource of the install by file name, empty when absent.</summary>
        public TextResource Texts(string file)
        {
            if (_texts.TryGetValue(file, out var t)) return t;
            string path = Install.Find(MiscDir + file);
            t = path != null ? TextResource.Parse(File.ReadAllBytes(path)) : new TextResource();
            t.Lang = Language;
            return _texts[file] = t;
        }

        /// <summary>Accented letters a font lacks are drawn as their base letter; applies to every font.</summary>
        public bool BaseLetterFallback
        {
            get => _baseLetterFallback;
            set
            {
                _baseLetterFallback = value;
                foreach (var f in _fonts.Values)
                    if (f != null) f.Font.BaseLetterFallback = value;
            }
        }

        /// <summary>A font by file name; a font the install lacks is a blank one that draws nothing.</summary>
        public BitmapFont Font(string name)
        {
            if (_fonts.TryGetValue(name, out var f)) return f;
            string path = Install.Find(MiscDir + name);
            var mcf = McfFont.Parse(path != null ? File.ReadAllBytes(path) : BlankFont());
            mcf.BaseLetterFallback = _baseLetterFallback;
            return _fonts[name] = new BitmapFont(mcf);
        }

        /// <summary>
        /// An MCF font file with no glyph pixels: 8x12 cells for the codes 32 to 255, each
        /// advancing by the cell width, so a text keeps its size and shows nothing.
        /// </summary>
        static byte[] BlankFont()
        {
            var d = new byte[44];
            BitConverter.GetBytes((ushort)44).CopyTo(d, 0);     // header size
            BitConverter.GetBytes((ushort)8).CopyTo(d, 6);      // cell width
            BitConverter.GetBytes((ushort)12).CopyTo(d, 8);     // cell height
            BitConverter.GetBytes((ushort)32).CopyTo(d, 22);    // first code
            BitConverter.GetBytes((ushort)255).CopyTo(d, 24);   // last code
            return d;
        }

        GliLibrary Lib(string lib)
        {
            if (_libs.TryGetValue(lib, out var l)) return l;
            string path = Install.Find(lib);
            l = path != null ? GliLibrary.Load(path) : null;
            return _libs[lib] = l;
        }

        public bool Has(string lib, string name) => Lib(lib)?.Contains(name) == true;

        /// <summary>The bitmap as the library holds it, or null when it is absent.</summary>
        public Bitmap16 Bitmap(string lib, string name) => Lib(lib)?.Get(name);

        /// <summary>The bitmap as a texture, clear pixels transparent; <see cref="Missing"/> when absent.</summary>
        public Texture2D Texture(string lib, string name)
        {
            string key = lib + "|" + name;
            if (_textures.TryGetValue(key, out var t)) return t;
            var b = Bitmap(lib, name);
            t = b != null ? ToTexture(b, key, true) : Missing;
            return _textures[key] = t;
        }

        /// <summary>Drops a library and destroys the textures made from it.</summary>
        public void Unload(string lib)
        {
            _libs.Remove(lib);
            string prefix = lib + "|";
            var gone = new List<string>();
            foreach (var kv in _textures)
                if (kv.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    gone.Add(kv.Key);
                    if (kv.Value != Missing) UnityEngine.Object.Destroy(kv.Value);
                }
            foreach (string k in gone) _textures.Remove(k);
        }

        /// <summary>A raw sound of the install (mono 16 bit at 22050 Hz), or null when absent.</summary>
        public AudioClip Sound(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (_sounds.TryGetValue(path, out var clip)) return clip;
            string file = Install.Find(path);
            if (file != null)
            {
                float[] pcm = RawSound.ToFloat(File.ReadAllBytes(file));
                if (pcm.Length > 0)
                {
                    clip = AudioClip.Create(path, pcm.Length, RawSound.Channels, RawSound.SampleRate, false);
                    clip.SetData(pcm, 0);
                }
            }
            return _sounds[path] = clip;
        }

        /// <summary>
        /// A 16-bit bitmap as an RGBA32 texture. With <paramref name="transparent"/> the clear
        /// pixels (value 0) get alpha 0; <paramref name="repeat"/> makes the texture wrap.
        /// </summary>
        public static Texture2D ToTexture(Bitmap16 b, string name, bool transparent = true, bool repeat = false)
        {
            var t = new Texture2D(b.Width, b.Height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = repeat ? TextureWrapMode.Repeat : TextureWrapMode.Clamp,
                name = name,
            };
            t.LoadRawTextureData(b.ToRgba(transparent));
            t.Apply(false, false);
            return t;
        }
    }
}
