/*
 * Converts document content between the admin view model and the Document DTO in both directions,
 * reporting problems through Result instead of throwing. The view-to-DTO path fills defaults for a
 * missing Id, Weight and Version and stamps the mandator passed in by the caller. The DTO-to-view
 * path merges two sources: the shared Item is mapped by ItemMapper and handed to CopyProperties
 * with a fresh DocumentModel, and then the document-specific fields are laid over it.
 */
namespace Veldabex.BizObjects.Mapper.DTO
{
    using Core;
    using Core.DTO;
    using Veldabex.Web.Model.AdminTool.ContentManagement;

    public static class DocumentMapper
    {
        //Maps from ViewModell to DTO
        public static Result<Document> MapViewToDto(DocumentModel model, System.Guid mandatorId)
        {
            if (model == null)
                return Result.Fail<Document>($"Can't map from a null model");

            // A model without an Id maps to Guid.Empty, and one without a Version maps to 1. A
            // null Weight becomes the default of its type. MandatorId comes from the parameter and
            // never from the model.
            var dto = new Document()
            {
                Id = model.Id ?? System.Guid.Empty,
                MandatorId = mandatorId,
                FolderName = model.FolderName,
                Href = model.Href,
                Weight = model.Weight ?? default,
                Version = model.Version ?? 1,
                ImportedDate = model.ImportedDate,
                ImportedByUserId = model.ImportedByUserId,
                ReadConfirmation = model.ReadConfirmation,
                EmailAddresses = model.EmailAddresses,
                SendReadConfirmationMail = model.SendReadConfirmationMail
            };

            return Result.Ok<Document>(dto);
        }

        //Maps from DTO to ViewModel
        public static Result<DocumentModel> MapDtoToView(Document documentDto, Item itemDto)
        {
            // Only both inputs being null fails. Either source alone still yields a model filled
            // from that source only.
            if (documentDto is null && itemDto is null)
                return Result.Fail<DocumentModel>("Both source DTOs are null, mapping failed.");

            DocumentModel model = new DocumentModel();

            if (itemDto is not null)
            {
                Result<ItemModel> itemMapResult = ItemMapper.MapDtoToView(itemDto);

                if (itemMapResult.Failure)
                    return Result.Fail<DocumentModel>("Item mapping failed");

                WELRODOR.Utils.Reflection.CopyProperties(itemMapResult.Value, model);
            }

            if (documentDto is not null)
            {
                // These assignments run after the item copy, so for any property both sources
                // carry, the document's value wins.
                model.FolderName = documentDto.FolderName;
                model.Href = documentDto.Href;
                model.Weight = documentDto.Weight;
                model.ImportedDate = documentDto.ImportedDate;
                model.ImportedByUserId = documentDto.ImportedByUserId;
                model.ReadConfirmation = documentDto.ReadConfirmation;
                model.EmailAddresses = documentDto.EmailAddresses;
                model.SendReadConfirmationMail = documentDto.SendReadConfirmationMail;
            }

            return Result.Ok<DocumentModel>(model);
        }
    }
}
