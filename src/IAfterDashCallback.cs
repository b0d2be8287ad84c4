/// <summary>
/// Called on an object that a dash went into, once that dash has ended.
/// </summary>
public interface IAfterDashCallback
{
    void OnAfterDash(Dasher dasher, Dasher.DashPoint dashPoint);
}
