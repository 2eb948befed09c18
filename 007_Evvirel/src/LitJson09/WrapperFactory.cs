/*
 * Delegate type for parameterless callbacks that return an IJsonWrapper.
 */
namespace LitJson09
{
    public delegate IJsonWrapper WrapperFactory ();
}
