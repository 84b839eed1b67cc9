/*
 * Thread callbacks receive the thread's id; the parametrized forms also take an object argument,
 * and the result forms return or receive a T.
 */
namespace TubeSystem
{
	public delegate void nqThreadBody(int aThreadID);
    public delegate T nqParametrizedThreadBodyWithResult<T>(int aThreadID, object aThreadParams);
    public delegate void nqParametrizedThreadBody(int aThreadID, object aThreadParams);

    public delegate void nqThreadStop(int aThreadID);
    public delegate void nqThreadStopWithResult<T>(int aThreadID, T aThreadParams);
}
