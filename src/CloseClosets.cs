namespace HerobrineNotRemoved {
}
