/*
 * A class with only a public parameterless constructor and no state.
 */
namespace Garrato.CsUtils.Actor 

{
    public class XAsyncManualResetEvent
    {
        public XAsyncManualResetEvent()
        {

        }

    }

}
