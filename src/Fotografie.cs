/*
 * Defines a mutable record of settings for one Fotografie: image names, crop, zoom, rotation,
 * colour adjustments, icon placement and text overlay, each as a public auto-property. The
 * constructor calls Init, which gives a new instance its starting values. Every property stays
 * freely settable afterwards, and none of them checks the values it is given.
 */
using System;

namespace Rooms
{
    public class Fotografie
    {
        /// <summary>
        /// Every new instance goes through Init, so all instances start from the same defaults
        /// apart from DATA, which takes the clock time at construction.
        /// </summary>
        public Fotografie()
        {
            Init();
        }

        private void Init()
        {
            // DATA is read from the local clock when the object is built, so two instances created
            // at different moments start with different values.
            DATA = System.DateTime.Now;
            RULLINO = 0;
            CONTATORE = 0;
            NOME_FILE = "";
            POSIZIONE = 0;
            EVENTO = "";
            FG_IMAGE_NAME = "";
            BG_IMAGE_NAME = "";
            ICON_IMAGE_NAME = "";
            ASPECT_RATIO = 1.32f;
            IMAGEX = 0;
            IMAGEY = 0;
            // Crop bounds start at the short extremes: -32768 for left and top, 32767 for right
            // and bottom. These are stored in int properties, so the default rectangle spans the
            // full short range.
            CROPLEFT = short.MinValue;
            CROPTOP = short.MinValue;
            CROPRIGHT = short.MaxValue;
            CROPBOTTOM = short.MaxValue;
            ZOOM = 0;
            ROTATION = 0;
            RED = 0;
            GREEN = 0;
            BLUE = 0;
            CONTRAST = 0;
            BRIGHTNESS = 0;
            SATURATION = 0;
            ICONX = 0;
            ICONY = 0;
            ICONZOOM = 0;
            ICONROTATION = 0;
            TEXT = "";
            TEXTX = 0;
            TEXTY = 0;
            TEXTZOOM = 0;
            TEXTROTATION = 0;
            TEXTALIGN = 0;
            TEXTCOLOR = 0;
            FONTSTYLE = 0;
            // FONTNAME is the only string that Init sets to a non-empty value. The other strings
            // it sets start empty.
            FONTNAME = "Times New Roman";
            PAGE = "";
        }

        /// <summary>
        /// ID is the only property carrying the Identity attribute. Init does not set it, so it
        /// stays 0 until it is assigned.
        /// </summary>
        [Identity]
        public long ID { get; set; }
        /// <summary>
        /// OPERATORE is left out of Init, so it is null on a new instance rather than an empty
        /// string.
        /// </summary>
        public string OPERATORE { get; set; }
        public DateTime DATA { get; set; }
        public int RULLINO { get; set; }
        public int CONTATORE { get; set; }
        public string NOME_FILE { get; set; }
        public int POSIZIONE { get; set; }
        public string EVENTO { get; set; }
        public string FG_IMAGE_NAME { get; set; }
        public string BG_IMAGE_NAME { get; set; }
        public string ICON_IMAGE_NAME { get; set; }
        public float ASPECT_RATIO { get; set; }
        public int IMAGEX { get; set; }
        public int IMAGEY { get; set; }
        public int CROPLEFT { get; set; }
        public int CROPTOP { get; set; }
        public int CROPRIGHT { get; set; }
        public int CROPBOTTOM { get; set; }
        public int ZOOM { get; set; }
        public int ROTATION { get; set; }
        public int RED { get; set; }
        public int GREEN { get; set; }
        public int BLUE { get; set; }
        public int CONTRAST { get; set; }
        public int BRIGHTNESS { get; set; }
        public int SATURATION { get; set; }
        public int ICONX { get; set; }
        public int ICONY { get; set; }
        public int ICONZOOM { get; set; }
        public int ICONROTATION { get; set; }
        public string TEXT { get; set; }
        public int TEXTX { get; set; }
        public int TEXTY { get; set; }
        public int TEXTZOOM { get; set; }
        public int TEXTROTATION { get; set; }
        public int TEXTALIGN { get; set; }
        public int TEXTCOLOR { get; set; }
        public int FONTSTYLE { get; set; }
        public string FONTNAME { get; set; }
        public string PAGE { get; set; }
    }

}
