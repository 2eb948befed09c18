/*
 * Delegate taking no arguments and returning an IJsonWrapper.
 */
namespace LitJson09
{
    public delegate IJsonWrapper WrapperFactory();
}
