namespace PCGuard;

/// <summary>점검 결과 한 줄. Level 0 위험, 1 주의, 그 밖은 정보.</summary>
public class CheckItem
{
    public int Level { get; set; }
    public string Simple { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Advice { get; set; } = "";
}
