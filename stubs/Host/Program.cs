// Host program: plays BepInEx's chainloader and the game's part (filled by a later step).
class Program { static void Main() {} }
