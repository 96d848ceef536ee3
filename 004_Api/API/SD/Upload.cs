using System;

namespace Mimerex.API.SD
{
    /// <summary>
    /// Upload of a file or an e-mail in parts, over several requests.
    /// </summary>
    public class Upload
    {
        public Guid CreateNewSession(string filename, string fileType)
        {
            throw new NotImplementedException("issue 11");
        }

        public void CheckAndLoadSession(Guid sessionId)
        {
            throw new NotImplementedException("issue 11");
        }

        public void CheckSequence(int partSequenceNumber)
        {
            throw new NotImplementedException("issue 11");
        }

        public void SavePart(byte[] data, int dataLen, int partSequenceNumber)
        {
            throw new NotImplementedException("issue 11");
        }

        public void SaveSession()
        {
            throw new NotImplementedException("issue 11");
        }

        public void CheckPartsCount(int partsCount)
        {
            throw new NotImplementedException("issue 11");
        }

        public void SaveTempFile(int actId, int docId, string contentId)
        {
            throw new NotImplementedException("issue 11");
        }

        public void EndSession()
        {
            throw new NotImplementedException("issue 11");
        }

        public int SaveEmail()
        {
            throw new NotImplementedException("issue 11");
        }
    }
}
