namespace DALLELIA.HN212;

/// <summary>
/// SDK trả mã vấn đề chất lượng khuôn mặt (result.Status khi capture).
/// Nguồn mã: controlres2_win_20260421 (bảng rút từ error_en.xml v2.0.5.0) +
/// v2.1.6. Namespace com.hanvon.livenessresult.
/// </summary>
public static class FaceHints
{
    /// <summary>Câu gợi ý tiếng Việt + English, vận hành bằng giọng nói.</summary>
    public static (string Vi, string En) For(string? problem) => problem switch
    {
        "too_close" or "FaceIsShort" => ("Anh chị lùi lại một chút giúp tôi.", "Please step back a little."),
        "FaceIsSmall" or "too_far" => ("Anh chị bước lại gần màn hình hơn một chút.", "Please come a little closer."),
        "look_down" or "pose" => ("Anh chị ngẩng mặt lên, nhìn thẳng vào camera giúp tôi.", "Please raise your head and look at the camera."),
        "FaceImgMoreFace" or "multi" => ("Chỉ một người đứng trước camera giúp tôi.", "Only one person in front of the camera, please."),
        "no_face" or "FaceImgNoFace" => ("Tôi chưa thấy gương mặt, anh chị đứng thẳng trước camera nhé.", "I can't see your face, please stand in front of the camera."),
        "FaceWithMask" => ("Anh chị tháo khẩu trang giúp tôi.", "Please remove your mask."),
        "FaceWithHat" => ("Anh chị bỏ mũ giúp tôi.", "Please remove your hat."),
        "FaceWithBlackGlasses" => ("Anh chị tháo kính râm giúp tôi.", "Please remove your sunglasses."),
        "spoof" or "FaceFromImage" or "CardImgIsSpoofing"
            => ("Hệ thống cần gương mặt thật trước camera, không dùng ảnh chụp.", "A live face is required, not a photo."),
        _ => ("Anh chị nhìn thẳng vào camera giúp tôi.", "Please look straight at the camera.")
    };
}
