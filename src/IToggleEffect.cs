/// <summary>
/// A visual effect that shows or hides its target.
/// </summary>
public interface IToggleEffect
{
    void Show();

    void Hide();
}
