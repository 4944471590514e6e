using System;

namespace SollaVo.WebService
{
    class AssetWebService
    {
        public static AssetWebService Instance { get; } = new AssetWebService();
        public void Start() { throw new NotImplementedException(); }
        public void Stop() { throw new NotImplementedException(); }
    }
}
