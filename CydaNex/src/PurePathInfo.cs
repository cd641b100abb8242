/*
 * Plain holder of unsigned identification fields: family, silicon, ROM and firmware version parts,
 * firmware size, and chip, device, manufacturer and product IDs. Every member is a settable uint
 * property with no logic.
 */
namespace CydaNex
{
    internal class PurePathInfo
    {
        public uint familyID {get;set;}
        public uint siliconMaj {get;set;}
        public uint siliconMin {get;set;}
        public uint romType {get;set;}
        public uint romMaj {get;set;}
        public uint romMin {get;set;}
        public uint fwType {get;set;}
        public uint fwMaj {get;set;}
        public uint fwMin {get;set;}
        public uint fwPatch {get;set;}
        public uint fwSize {get;set;}

        public uint chipID {get;set;}
        public uint deviceID {get;set;}
        public uint manufacturerID {get;set;}
        public uint productID {get;set;}
    }
}
