namespace HerobrineNotRemoved
{
    // The staff's three spells, in the order of ArchieSpells.Names and its icon files: Pull is the
    // first, so it is the one a new run starts with.
    internal enum ArchieSpell
    {
        Pull,
        Hex,
        Write
    }
}
