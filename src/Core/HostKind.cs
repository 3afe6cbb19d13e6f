/*
 * Kinds of host entity a virtual storage can be bound to.
 */
namespace DispenserEverywhere.Core
{
    internal enum HostKind
    {
        None,
        RealStorage,
        BattleBase,
        Assembler,
        BigMiner
    }
}
