namespace FMDofProbe.Pipeline;

public static class SavePersons
{
    /// <summary>
    /// The game's player attributes in its own order (technical, mental, physical, goalkeeping),
    /// written the way profile metrics name them after <c>attr_</c>: attr_off_the_ball.
    /// </summary>
    public static readonly string[] AttrOrder =
    {
        "corners", "crossing", "dribbling", "finishing", "first_touch", "free_kick_taking", "heading",
        "long_shots", "long_throws", "marking", "passing", "penalty_taking", "tackling", "technique",
        "aggression", "anticipation", "bravery", "composure", "concentration", "decisions", "determination",
        "flair", "leadership", "off_the_ball", "positioning", "teamwork", "vision", "work_rate",
        "acceleration", "agility", "balance", "jumping_reach", "natural_fitness", "pace", "stamina", "strength",
        "aerial_reach", "command_of_area", "communication", "eccentricity", "handling", "kicking",
        "one_on_ones", "punching", "reflexes", "rushing_out", "throwing",
    };
}
