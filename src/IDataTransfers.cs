/*
 * WCF service contract for the chunked transfer: clients pair ReadNextBuffer with
 * GetCurrentBuffer, or take everything with GetAllBuffer.
 */
using System.ServiceModel;

namespace WCFDataTransfers
{
    [ServiceContract(Namespace = "http://DataTransfers/Demao")]
    public interface IDataTransfers
    {
        [OperationContract]
        byte[] GetAllBuffer();
        [OperationContract]
        void SetBufferLength(int length);
        [OperationContract]
        bool ReadNextBuffer();
        [OperationContract]
        byte[] GetCurrentBuffer();
    }
}
