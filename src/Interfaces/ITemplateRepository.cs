/*
 * Declares template loading: listing templates, optionally filtered by client category files,
 * loading a downloaded template, and converting an XML file into a TemplateModel.
 */
using System.Collections.Generic;
using MovieMaker.Models.Model.EnumType;
using MovieMaker.Models.Model.ResourceUpdateModels;
using MovieMaker.Models.Model.Templates;

namespace MovieMaker.Bll.Interfaces
{
    public interface ITemplateRepository
    {
        /// <summary>
        /// Both parameters are optional; the flag defaults to false and the categories to null.
        /// </summary>
        List<TemplateModel> GetAllTpls(bool useNewConfig = false, List<ClientCategoryFile> templateCates = null);

        List<TemplateModel> GetTpls(List<ClientCategoryFile> templateCates = null);

        void LoadDnldTpl(TemplateModel template);

        /// <summary>
        /// 将升级文件的model转换为原有的TemplateModel
        /// </summary>
        /// <param name="xmlFile"></param>
        /// <returns></returns>
        TemplateModel ConvertModelFromXml(string xmlFile);
    }
}
