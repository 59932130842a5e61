using SOLNOTEC.Platform;

namespace SOLNOTEC.Devices
{
    // ----- robot model database: SKU prefix -> model identification -----

    /// <summary>identification of a Roomba model</summary>
    public class RoombaModel
    {
        private bool afw;
        private string aft = string.Empty;
        private string afu = string.Empty;
        private string afv = string.Empty;
        /// <summary>the model SKU</summary>
        public string sku { get => aft; set { aft = value; } }
        /// <summary>the model name</summary>
        public string name { get => afu;  set { afu = value; } }
        /// <summary>the product series</summary>
        public string series { get => afv;  set { afv = value; } }
        /// <summary>true for a mopping robot</summary>
        public bool isMop { get => afw; set { afw = value; } }

        /// <summary>console line</summary>
        public override string ToString()
        {
            return sku.Length <= 0 ? name : name + SOLNOTECPlatform.decodeString(1744297410) + sku + SOLNOTECPlatform.decodeString(1744292408);
        }
    }

    /// <summary>the robot model database (SKU prefix lookup)</summary>
    public static class RoombaModels
    {
        /// <summary>identify a robot by its SKU prefix</summary>
        public static RoombaModel find(string sku)
        {
            // A null SKU is treated as empty; the returned model keeps the trimmed SKU as given.
            sku = (sku ?? string.Empty).Trim();
            RoombaModel roombaModel = new RoombaModel()
            {
                sku = sku,
                name = SOLNOTECPlatform.decodeString(1744292400),
                series = string.Empty
            };
            // SKUs shorter than two characters keep the default name with an empty series.
            if (sku.Length < 2) return roombaModel;

            string lowerInvariant = sku.ToLowerInvariant();
            // The second character is the model digit; ch1 is read before the switch because every
            // named case except 'r' and 'x' formats it into the name.
            char ch1 = lowerInvariant[1];
            // A '5' in the third position adds a suffix to the name; for example "i755..." gets
            // the suffix and "i315..." does not.
            string suffix = lowerInvariant.Length > 2 && lowerInvariant[2] == '5' ? SOLNOTECPlatform.decodeString(1744292355) : string.Empty;
            char prefix = lowerInvariant[0];
            switch (prefix)
            {
                case 'r':
                    // An 'r' SKU needs three digits after the 'r'; otherwise the model keeps its
                    // default name, which the fallback below then replaces.
                    if (lowerInvariant.Length >= 4 && char.IsDigit(lowerInvariant[1]) && char.IsDigit(lowerInvariant[2]) && char.IsDigit(lowerInvariant[3]))
                    {
                        // For example "R960020" gives name digits "960", and its series is
                        // formatted from the '9'.
                        roombaModel.name = SOLNOTECPlatform.decodeString(1744296979) + lowerInvariant.Substring(1, 3);
                        roombaModel.series = string.Format(SOLNOTECPlatform.decodeString(1744292379), lowerInvariant[1]);
                        break;
                    }
                    break;
                case 'e':
                    roombaModel.name = string.Format(SOLNOTECPlatform.decodeString(1744292456), ch1);
                    roombaModel.series = SOLNOTECPlatform.decodeString(1744292478);
                    break;
                case 'i':
                    roombaModel.name = string.Format(SOLNOTECPlatform.decodeString(1744292431), ch1, suffix);
                    roombaModel.series = SOLNOTECPlatform.decodeString(1744292434);
                    break;
                case 's':
                    roombaModel.name = string.Format(SOLNOTECPlatform.decodeString(1744292515), ch1, suffix);
                    roombaModel.series = SOLNOTECPlatform.decodeString(1744292534);
                    break;
                case 'j':
                    roombaModel.name = string.Format(SOLNOTECPlatform.decodeString(1744292487), ch1, suffix);
                    roombaModel.series = SOLNOTECPlatform.decodeString(1744292586);
                    break;
                case 'c':
                    roombaModel.name = string.Format(SOLNOTECPlatform.decodeString(1744292603), ch1, suffix);
                    roombaModel.series = SOLNOTECPlatform.decodeString(1744292544);
                    break;
                case 'x':
                    roombaModel.name = SOLNOTECPlatform.decodeString(1744292572);
                    roombaModel.series = SOLNOTECPlatform.decodeString(1744292544);
                    break;
                case 'm':
                    roombaModel.name = string.Format(SOLNOTECPlatform.decodeString(1744292154), ch1);
                    roombaModel.series = SOLNOTECPlatform.decodeString(1744292108);
                    roombaModel.isMop = true;
                    break;
            }

            // Unknown prefixes, and second characters that are not letters or digits, fall back to
            // the name prefix followed by the SKU as given.
            if (roombaModel.name == SOLNOTECPlatform.decodeString(1744292400) || !char.IsLetterOrDigit(ch1)) roombaModel.name = SOLNOTECPlatform.decodeString(1744296979) + sku;
            return roombaModel;
        }
    }
}
