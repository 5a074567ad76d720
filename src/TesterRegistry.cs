/*
 * Holds a shared, process-wide list of tester entries, each pairing a numeric id with a display
 * name; the static constructor fills the list once, before TesterRegistry is first used.
 */
using System.Collections.Generic;


class TesterRegistry
{
    static public List<TesterInfo> Testers;
    static TesterRegistry()
    {
        Testers = new List<TesterInfo>();

        // Each id equals the entry's position in the list, 0 and 1.
        Testers.Add(new TesterInfo(0, "DT DAD (IMClean-Tester)"));
        Testers.Add(new TesterInfo(1, "DA DAD (IMClean-GEN4-Tester)"));
    }

    public TesterRegistry()
    {
    }
}

class TesterInfo
{
    private int _Index;
    private string _TypeName;
    public int Id
    {
        get
        {
            return _Index;
        }
        set
        {
            _Index = value;
        }
    }

    public string Name
    {
        get
        {
            return _TypeName;
        }
        set
        {
            _TypeName = value;
        }
    }

    public TesterInfo (int id, string name)
    {
        this.Id = id;
        this.Name = name;
    }
}
