/*
 * Maps a SKU string to a RoombaModel by its first character. The second character is read as the
 * model digit, and a '5' in the third place adds a suffix to the name. find always returns a
 * model: unknown or malformed SKUs keep a default name or fall back to a fixed text followed by
 * the SKU. ToString formats the result as a console line.
 */
using SOLNOTEC.Platform;

namespace SOLNOTEC.Devices
{
    // ----- robot model database: SKU prefix -> model identification -----

    /// <summary>identification of a Roomba model</summary>
    public class RoombaModel
    {
        private bool _isMop;
        private string _sku = string.Empty;
        private string _name = string.Empty;
        private string _series = string.Empty;
        /// <summary>the model SKU</summary>
        public string sku { get => _sku; set { _sku = value; } }
        /// <summary>the model name</summary>
        public string name { get => _name;  set { _name = value; } }
        /// <summary>the product series</summary>
        public string series { get => _series;  set { _series = value; } }
        /// <summary>true for a mopping robot</summary>
        public bool isMop { get => _isMop; set { _isMop = value; } }

        /// <summary>console line</summary>
        public override string ToString()
        {
            // An empty sku gives the name alone; otherwise the sku follows the name, between two
            // fixed strings.
            return sku.Length <= 0 ? name : name + SOLNOTECPlatform.decodeString(1744297410) + sku + SOLNOTECPlatform.decodeString(1744292408);
        }
    }

    /// <summary>the robot model database (SKU prefix lookup)</summary>
    public static class RoombaModels
    {
        /// <summary>identify a robot by its SKU prefix</summary>
        public static RoombaModel find(string sku)
        {
            // Null counts as empty. The model and the fallback name carry the trimmed sku in its
            // original case.
            sku = (sku ?? string.Empty).Trim();
            RoombaModel model = new RoombaModel()
            {
                sku = sku,
                name = SOLNOTECPlatform.decodeString(1744292400),
                series = string.Empty
            };
            // A SKU shorter than two characters returns here, so the fallback below is never
            // reached and the name stays the default.
            if (sku.Length < 2) return model;

            string lowerSku = sku.ToLowerInvariant();
            // The second character is the model digit; it is read before the switch because every
            // named case except 'r' and 'x' formats it into the name.
            char digit = lowerSku[1];
            // i755 gives digit 7 and the suffix, while i7 and i765 get no suffix.
            string suffix = lowerSku.Length > 2 && lowerSku[2] == '5' ? SOLNOTECPlatform.decodeString(1744292355) : string.Empty;
            char prefix = lowerSku[0];
            switch (prefix)
            {
                case 'r':
                    // Needs three digits after r. R980 gives the fixed text plus 980, with a
                    // series built from 9. R98 sets nothing here and falls through to the fixed
                    // text plus R98 below.
                    if (lowerSku.Length >= 4 && char.IsDigit(lowerSku[1]) && char.IsDigit(lowerSku[2]) && char.IsDigit(lowerSku[3]))
                    {
                        model.name = SOLNOTECPlatform.decodeString(1744296979) + lowerSku.Substring(1, 3);
                        model.series = string.Format(SOLNOTECPlatform.decodeString(1744292379), lowerSku[1]);
                        break;
                    }
                    break;
                case 'e':
                    model.name = string.Format(SOLNOTECPlatform.decodeString(1744292456), digit);
                    model.series = SOLNOTECPlatform.decodeString(1744292478);
                    break;
                case 'i':
                    model.name = string.Format(SOLNOTECPlatform.decodeString(1744292431), digit, suffix);
                    model.series = SOLNOTECPlatform.decodeString(1744292434);
                    break;
                case 's':
                    model.name = string.Format(SOLNOTECPlatform.decodeString(1744292515), digit, suffix);
                    model.series = SOLNOTECPlatform.decodeString(1744292534);
                    break;
                case 'j':
                    model.name = string.Format(SOLNOTECPlatform.decodeString(1744292487), digit, suffix);
                    model.series = SOLNOTECPlatform.decodeString(1744292586);
                    break;
                case 'c':
                    model.name = string.Format(SOLNOTECPlatform.decodeString(1744292603), digit, suffix);
                    model.series = SOLNOTECPlatform.decodeString(1744292544);
                    break;
                case 'x':
                    // This name ignores the digit, but the fallback check below still replaces it
                    // when the second character is not a letter or digit.
                    model.name = SOLNOTECPlatform.decodeString(1744292572);
                    model.series = SOLNOTECPlatform.decodeString(1744292544);
                    break;
                case 'm':
                    model.name = string.Format(SOLNOTECPlatform.decodeString(1744292154), digit);
                    model.series = SOLNOTECPlatform.decodeString(1744292108);
                    // Only an m prefix marks a mopping model; every other SKU keeps isMop false.
                    model.isMop = true;
                    break;
            }

            // Catches unknown first letters, an r SKU that did not match, and a second character
            // that is not a letter or digit. For example, z1 or e- becomes the fixed text followed
            // by the original sku.
            if (model.name == SOLNOTECPlatform.decodeString(1744292400) || !char.IsLetterOrDigit(digit)) model.name = SOLNOTECPlatform.decodeString(1744296979) + sku;
            return model;
        }
    }
}
