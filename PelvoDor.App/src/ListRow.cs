namespace PelvoDor.App;

/// <summary>One entry of the library's list: a day header or a call.</summary>
public abstract class ListRow : Observable
{
}
