/*
 * Three states; Hidden, declared first, is the enum's default value.
 */
namespace Sellanix.Logic
{
    public enum RandoState { Hidden, Held, Open }
}
