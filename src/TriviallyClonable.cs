/*
 * Lets a subclass return a shallow memberwise copy of itself, cast to T.
 */
namespace MeldeRix
{
    [System.Serializable]
    public class TriviallyClonable<T>
    {
        public T Clone()
        {
            return (T)this.MemberwiseClone();
        }
    }
}
