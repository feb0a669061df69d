// Stand-in for the game's SimulationDistance (assembly_valheim): only what OblaLin uses.
public struct SimulationDistance
{
    public static readonly SimulationDistance OriginalDistance = new SimulationDistance(2, 2, true);
    public int NearSimulationDistance;
    public int FarSimulationDistance;
    public bool IsClassic;

    public SimulationDistance(int nearSimulationDistance, int farSimulationDistance, bool isClassic)
    {
        NearSimulationDistance = nearSimulationDistance;
        FarSimulationDistance = farSimulationDistance;
        IsClassic = isClassic;
    }

    public int TotalSimulationDistance
    {
        get { return NearSimulationDistance + FarSimulationDistance; }
    }
}
