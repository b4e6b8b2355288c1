// Stand-in for DSPModSave's save interface: the host calls these with the mod's part of a save file.
using System.IO;

namespace crecheng.DSPModSave
{
    public interface IModCanSave
    {
        void Export(BinaryWriter w);
        void Import(BinaryReader r);
        void IntoOtherSave();
    }
}
