/*
 * Declares five parameterless hooks, named for the stages around a write and a read.
 */
namespace CyvoLor
{
    public interface ITransactionOptions
    {
        void PreWrite();

        void PostWrite();

        void PreRead();

        void PostRead();

        void FinishUp();
    }
}
