using MovieMaker.Models;
using MovieMaker.Models.Model.ResourceUpdateModels;
using System.Collections.Generic;

namespace MovieMaker.Bll.Interfaces
{
    /// <summary>
    /// Loads material models from one path, by walking a folder, or from client category entries.
    /// Reloading returns nothing, so it must update the model that is passed in.
    /// </summary>
    public interface IMaterialLoader
    {
        string MaterialTypeName { get; }

        /// <summary>
        /// 加载单个素材
        /// </summary>
        /// <param name="singlePath">单个素材路径</param>
        /// <param name="clientElem">机构信息</param>
        /// <returns>素材模型</returns>
        MaterialModel LoadSingleMaterial(string singlePath, ClientCategoryFile clientElem = null);

        /// <summary>
        /// 加载某个文件夹下的所有素材（遍历方式）
        /// </summary>
        /// <param name="folderPath">文件夹路径</param>
        /// <returns></returns>
        IEnumerable<MaterialModel> LoadMultipleMaterial(string folderPath);

        /// <summary>
        /// 加载某个文件夹下的所有素材（集合方式）
        /// </summary>
        /// <param name="clientCates">机构信息</param>
        /// <returns></returns>
        IEnumerable<MaterialModel> LoadMultipleMaterial(List<ClientCategoryFile> clientCates);

        /// <summary>
        /// 重读某个素材
        /// </summary>
        /// <param name="singlePath">素材路径</param>
        void ReLoadSingleMaterial(MaterialModel materialModel, string singlePath);
    }
}
