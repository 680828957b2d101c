/*
 * Takes a fixed list of graphics files out of one game copy, identified by its root folder name,
 * and keeps each file's content in a backup folder. SkipInstall lets an installer skip listed
 * files under that root. Prepare does the removal in three passes: it finds which listed files
 * exist, checks every existing backup against the current content, then moves each file into the
 * backup under a name built from its content hash. Between steps it checks again that the game is
 * not running (IsGameRunning) and that no path part is a link (Plain), so any change part-way
 * stops the run with an IOException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Only static members here; the one piece of state that can be changed is the IsGameRunning
/// delegate.
/// </summary>
public static class PelrarenGraphics
{
    /// <summary>
    /// Paths are relative to the game root and use '/' separators. SkipInstall compares against
    /// this form after turning '\' into '/'. Prepare passes them to Path.Combine, which on Windows
    /// accepts '/'. The array order sets the order in which Prepare checks, logs and moves files.
    /// </summary>
    private static readonly string[] Retired = {
"Data/Interface/CommunityShaders/Fonts/CrimsonPro/CrimsonPro-Light.ttf",
"Data/Interface/CommunityShaders/Fonts/CrimsonPro/CrimsonPro-Regular.ttf",
"Data/Interface/CommunityShaders/Fonts/CrimsonPro/CrimsonPro-SemiBold.ttf",
"Data/Interface/CommunityShaders/Fonts/IBMPlexMono/IBMPlexMono-Light.ttf",
"Data/Interface/CommunityShaders/Fonts/IBMPlexMono/IBMPlexMono-Regular.ttf",
"Data/Interface/CommunityShaders/Fonts/IBMPlexMono/IBMPlexMono-SemiBold.ttf",
"Data/Interface/CommunityShaders/Fonts/IBMPlexMono/OFL.txt",
"Data/Interface/CommunityShaders/Fonts/IBMPlexSans/IBMPlexSans-Light.ttf",
"Data/Interface/CommunityShaders/Fonts/IBMPlexSans/IBMPlexSans-Regular.ttf",
"Data/Interface/CommunityShaders/Fonts/IBMPlexSans/IBMPlexSans-SemiBold.ttf",
"Data/Interface/CommunityShaders/Fonts/IBMPlexSans/IBMPlexSans_Condensed-Light.ttf",
"Data/Interface/CommunityShaders/Fonts/IBMPlexSans/IBMPlexSans_Condensed-Regular.ttf",
"Data/Interface/CommunityShaders/Fonts/IBMPlexSans/IBMPlexSans_Condensed-SemiBold.ttf",
"Data/Interface/CommunityShaders/Fonts/IBMPlexSans/OFL.txt",
"Data/Interface/CommunityShaders/Fonts/IBMPlexSerif/IBMPlexSerif-Light.ttf",
"Data/Interface/CommunityShaders/Fonts/IBMPlexSerif/IBMPlexSerif-Regular.ttf",
"Data/Interface/CommunityShaders/Fonts/IBMPlexSerif/IBMPlexSerif-SemiBold.ttf",
"Data/Interface/CommunityShaders/Fonts/IBMPlexSerif/OFL.txt",
"Data/Interface/CommunityShaders/Fonts/Inter/Inter_24pt-Light.ttf",
"Data/Interface/CommunityShaders/Fonts/Inter/Inter_24pt-Regular.ttf",
"Data/Interface/CommunityShaders/Fonts/Inter/Inter_24pt-SemiBold.ttf",
"Data/Interface/CommunityShaders/Fonts/Inter/OFL.txt",
"Data/Interface/CommunityShaders/Fonts/Jost/Jost-Light.ttf",
"Data/Interface/CommunityShaders/Fonts/Jost/Jost-Regular.ttf",
"Data/Interface/CommunityShaders/Fonts/Jost/Jost-SemiBold.ttf",
"Data/Interface/CommunityShaders/Fonts/Jost/OFL.txt",
"Data/Interface/CommunityShaders/Fonts/OpenDyslexic/OFL.txt",
"Data/Interface/CommunityShaders/Fonts/OpenDyslexic/OpenDyslexic3-Bold.ttf",
"Data/Interface/CommunityShaders/Fonts/OpenDyslexic/OpenDyslexic3-Regular.ttf",
"Data/Interface/CommunityShaders/Fonts/Roboto/OFL.txt",
"Data/Interface/CommunityShaders/Fonts/Roboto/Roboto-Bold.ttf",
"Data/Interface/CommunityShaders/Fonts/Roboto/Roboto-Regular.ttf",
"Data/Interface/CommunityShaders/Fonts/Roboto/Roboto-SemiBold.ttf",
"Data/Interface/CommunityShaders/Fonts/Roboto/Roboto-Thin.ttf",
"Data/Interface/CommunityShaders/Fonts/Roboto/Roboto_Condensed-Light.ttf",
"Data/Interface/CommunityShaders/Fonts/Roboto/Roboto_Condensed-Regular.ttf",
"Data/Interface/CommunityShaders/Fonts/Roboto/Roboto_Condensed-SemiBold.ttf",
"Data/Interface/CommunityShaders/Fonts/RobotoSlab/RobotoSlab-Light.ttf",
"Data/Interface/CommunityShaders/Fonts/RobotoSlab/RobotoSlab-Regular.ttf",
"Data/Interface/CommunityShaders/Fonts/RobotoSlab/RobotoSlab-SemiBold.ttf",
"Data/Interface/CommunityShaders/Fonts/Rubik/OFL.txt",
"Data/Interface/CommunityShaders/Fonts/Rubik/Rubik-Light.ttf",
"Data/Interface/CommunityShaders/Fonts/Rubik/Rubik-Regular.ttf",
"Data/Interface/CommunityShaders/Fonts/Rubik/Rubik-SemiBold.ttf",
"Data/Interface/CommunityShaders/Fonts/Sanguis/Sanguis OFL License.txt",
"Data/Interface/CommunityShaders/Fonts/Sanguis/Sanguis.ttf",
"Data/Interface/CommunityShaders/Fonts/Sovngarde/Sovngarde OFL License.txt",
"Data/Interface/CommunityShaders/Fonts/Sovngarde/SovngardeBold.ttf",
"Data/Interface/CommunityShaders/Fonts/Sovngarde/SovngardeLight.ttf",
"Data/NordDwarfRace.esp",
"Data/ParticleLights/black.ini",
"Data/ParticleLights/enblightglow.ini",
"Data/ParticleLights/fxglowenb.ini",
"Data/ParticleLights/glowsoft01_enbl.ini",
"Data/ParticleLights/po3_fullalpha.ini",
"Data/SKSE/Plugins/CommunityShaders.dll",
"Data/SKSE/Plugins/CommunityShaders/Overrides/Arena_Global.json",
"Data/SKSE/Plugins/CommunityShaders/Overrides/Arena_PostProcessing.json",
"Data/SKSE/Plugins/CommunityShaders/Overrides/README.md",
"Data/SKSE/Plugins/CommunityShaders/PostProcessing/Vanilla PP.json",
"Data/SKSE/Plugins/CommunityShaders/PostProcessing/default ll psky.json",
"Data/SKSE/Plugins/CommunityShaders/PostProcessing/default.json",
"Data/SKSE/Plugins/CommunityShaders/Themes/Default.json",
"Data/SKSE/Plugins/CommunityShaders/Themes/DragonBlood.json",
"Data/SKSE/Plugins/CommunityShaders/Themes/DwemerBronze.json",
"Data/SKSE/Plugins/CommunityShaders/Themes/HighContrast.json",
"Data/SKSE/Plugins/CommunityShaders/Themes/Light.json",
"Data/SKSE/Plugins/CommunityShaders/Themes/NordicFrost.json",
"Data/SKSE/Plugins/CommunityShaders/Translations/de.json",
"Data/SKSE/Plugins/CommunityShaders/Translations/en.json",
"Data/SKSE/Plugins/CommunityShaders/Translations/es.json",
"Data/SKSE/Plugins/CommunityShaders/Translations/fr.json",
"Data/SKSE/Plugins/CommunityShaders/Translations/ja.json",
"Data/SKSE/Plugins/CommunityShaders/Translations/nl.json",
"Data/SKSE/Plugins/CommunityShaders/Translations/pl.json",
"Data/SKSE/Plugins/CommunityShaders/Translations/ru.json",
"Data/SKSE/Plugins/CommunityShaders/Translations/zh_CN.json",
"Data/SKSE/Plugins/CommunityShaders/UnifiedWaterCache/Tamriel_precache.wpc",
"Data/Shaders/BloodSplatter.hlsl",
"Data/Shaders/CloudShadows/CloudShadows.hlsli",
"Data/Shaders/Common/BRDF.hlsli",
"Data/Shaders/Common/Color.hlsli",
"Data/Shaders/Common/ColorSpaces.hlsli",
"Data/Shaders/Common/DisplayMapping.hlsli",
"Data/Shaders/Common/DummyVS.hlsl",
"Data/Shaders/Common/DummyVSTexCoord.hlsl",
"Data/Shaders/Common/FastMath.hlsli",
"Data/Shaders/Common/FlareOcclusion.hlsli",
"Data/Shaders/Common/FrameBuffer.hlsli",
"Data/Shaders/Common/GBuffer.hlsli",
"Data/Shaders/Common/Game.hlsli",
"Data/Shaders/Common/Glints/Glints2023.hlsli",
"Data/Shaders/Common/Glints/noisegen.cs.hlsl",
"Data/Shaders/Common/LightingCommon.hlsli",
"Data/Shaders/Common/LightingEval.hlsli",
"Data/Shaders/Common/LightingLandscape.hlsli",
"Data/Shaders/Common/LodLandscape.hlsli",
"Data/Shaders/Common/Math.hlsli",
"Data/Shaders/Common/MotionBlur.hlsli",
"Data/Shaders/Common/PBR.hlsli",
"Data/Shaders/Common/PBRMath.hlsli",
"Data/Shaders/Common/Permutation.hlsli",
"Data/Shaders/Common/Random.hlsli",
"Data/Shaders/Common/Shading.hlsli",
"Data/Shaders/Common/ShadowSampling.hlsli",
"Data/Shaders/Common/SharedData.hlsli",
"Data/Shaders/Common/Skinned.hlsli",
"Data/Shaders/Common/Spherical Harmonics/LICENSE",
"Data/Shaders/Common/Spherical Harmonics/SphericalHarmonics.hlsli",
"Data/Shaders/Common/Triplanar.hlsli",
"Data/Shaders/DeferredCompositeCS.hlsl",
"Data/Shaders/DistantTree.hlsl",
"Data/Shaders/DynamicCubemaps/BC6HEncodeCS.hlsl",
"Data/Shaders/DynamicCubemaps/CaptureCommon.hlsli",
"Data/Shaders/DynamicCubemaps/DetectCaptureLightingCS.hlsl",
"Data/Shaders/DynamicCubemaps/DynamicCubemaps.hlsli",
"Data/Shaders/DynamicCubemaps/InferCubemapCS.hlsl",
"Data/Shaders/DynamicCubemaps/SpecularIrradianceCS.hlsl",
"Data/Shaders/DynamicCubemaps/UpdateCubemapCS.hlsl",
"Data/Shaders/DynamicCubemaps/defaultcubemap.dds",
"Data/Shaders/Effect.hlsl",
"Data/Shaders/Effects11/AdaptationSunMaskPS.hlsl",
"Data/Shaders/Effects11/ApplyVolumetricRaysPS.hlsl",
"Data/Shaders/Effects11/ColorCorrectionCS.hlsl",
"Data/Shaders/Effects11/CopyPS.hlsl",
"Data/Shaders/Effects11/DownsamplePS.hlsl",
"Data/Shaders/Effects11/QuadVS.hlsl",
"Data/Shaders/Effects11/RaymarchVolumetricRaysPS.hlsl",
"Data/Shaders/Effects11/SettingsPatches.json",
"Data/Shaders/Effects11/ShaderPatches.json",
"Data/Shaders/Effects11/SkyScattering.hlsli",
"Data/Shaders/Effects11/StandardDepthCS.hlsl",
"Data/Shaders/Effects11/SunRaysPS.hlsl",
"Data/Shaders/ExponentialHeightFog/ExponentialHeightFog.hlsli",
"Data/Shaders/ExponentialHeightFog/VolumetricFogCSCommon.hlsli",
"Data/Shaders/ExponentialHeightFog/VolumetricFogCommon.hlsli",
"Data/Shaders/ExponentialHeightFog/VolumetricFogConservativeDepthCS.hlsl",
"Data/Shaders/ExponentialHeightFog/VolumetricFogIntegrationCS.hlsl",
"Data/Shaders/ExponentialHeightFog/VolumetricFogLightScatteringCS.hlsl",
"Data/Shaders/ExponentialHeightFog/VolumetricFogMaterialCS.hlsl",
"Data/Shaders/ExtendedMaterials/ExtendedMaterials.hlsli",
"Data/Shaders/ExtendedMaterials/ExtendedMaterialsParallaxCore.hlsli",
"Data/Shaders/ExtendedMaterials/ExtendedMaterialsTerrain.hlsli",
"Data/Shaders/ExtendedTranslucency/ExtendedTranslucency.hlsli",
"Data/Shaders/Features/CSEditor.ini",
"Data/Shaders/Features/CloudShadows.ini",
"Data/Shaders/Features/DynamicCubemaps.ini",
"Data/Shaders/Features/Effects11.ini",
"Data/Shaders/Features/ExponentialHeightFog.ini",
"Data/Shaders/Features/ExtendedMaterials.ini",
"Data/Shaders/Features/ExtendedTranslucency.ini",
"Data/Shaders/Features/FoliageLighting.ini",
"Data/Shaders/Features/FootstepParticles.ini",
"Data/Shaders/Features/GrassCollision.ini",
"Data/Shaders/Features/GrassLighting.ini",
"Data/Shaders/Features/GrassOptimizations.ini",
"Data/Shaders/Features/HDRDisplay.ini",
"Data/Shaders/Features/HairSpecular.ini",
"Data/Shaders/Features/HorizonFix.ini",
"Data/Shaders/Features/ImageBasedLighting.ini",
"Data/Shaders/Features/InteriorSun.ini",
"Data/Shaders/Features/InverseSquareLighting.ini",
"Data/Shaders/Features/LODBlending.ini",
"Data/Shaders/Features/LightLimitFix.ini",
"Data/Shaders/Features/LinearLighting.ini",
"Data/Shaders/Features/PerformanceOverlay.ini",
"Data/Shaders/Features/PostProcessing.ini",
"Data/Shaders/Features/ProceduralSun.ini",
"Data/Shaders/Features/RemoteControl.ini",
"Data/Shaders/Features/RenderDoc.ini",
"Data/Shaders/Features/ReverseZ.ini",
"Data/Shaders/Features/ScreenSpaceGI.ini",
"Data/Shaders/Features/ScreenSpaceShadows.ini",
"Data/Shaders/Features/Screenshot.ini",
"Data/Shaders/Features/Skin.ini",
"Data/Shaders/Features/SkySync.ini",
"Data/Shaders/Features/Skylighting.ini",
"Data/Shaders/Features/SnowCover.ini",
"Data/Shaders/Features/SubsurfaceScattering.ini",
"Data/Shaders/Features/TerrainBlending.ini",
"Data/Shaders/Features/TerrainHelper.ini",
"Data/Shaders/Features/TerrainShadows.ini",
"Data/Shaders/Features/TerrainVariation.ini",
"Data/Shaders/Features/TruePBR.ini",
"Data/Shaders/Features/UnifiedWater.ini",
"Data/Shaders/Features/Upscaling.ini",
"Data/Shaders/Features/VanillaFresnel.ini",
"Data/Shaders/Features/VolumetricLighting.ini",
"Data/Shaders/Features/VolumetricShadows.ini",
"Data/Shaders/Features/WaterEffects.ini",
"Data/Shaders/Features/WetnessEffects.ini",
"Data/Shaders/FootstepParticles/Common.hlsli",
"Data/Shaders/FootstepParticles/FootstepParticlePS.hlsl",
"Data/Shaders/FootstepParticles/FootstepParticleVS.hlsl",
"Data/Shaders/FootstepParticles/FootstepSimulateCS.hlsl",
"Data/Shaders/FootstepParticles/FootstepSpawnCS.hlsl",
"Data/Shaders/GrassCollision/CollisionUpdateCS.hlsl",
"Data/Shaders/GrassCollision/GrassCollision.hlsli",
"Data/Shaders/GrassLighting/GrassLighting.hlsli",
"Data/Shaders/GrassOptimizations/DetectComplexCS.hlsl",
"Data/Shaders/GrassOptimizations/GrassCullingCS.hlsl",
"Data/Shaders/GrassOptimizations/GrassHiZCS.hlsl",
"Data/Shaders/GrassOptimizations/SPD/SPD.hlsl",
"Data/Shaders/HDRDisplay/HDROutputCS.hlsl",
"Data/Shaders/HDRDisplay/HDRSun.hlsli",
"Data/Shaders/HDRDisplay/UIBrightnessCS.hlsl",
"Data/Shaders/Hair/Hair.hlsli",
"Data/Shaders/Hair/TangentShift.dds",
"Data/Shaders/IBL/DiffuseIBL.dds",
"Data/Shaders/IBL/DiffuseIBLCS.hlsl",
"Data/Shaders/IBL/IBL.hlsli",
"Data/Shaders/IBL/SpecIBL.dds",
"Data/Shaders/ISAlphaBlend.hlsl",
"Data/Shaders/ISApplyReflections.hlsl",
"Data/Shaders/ISApplyVolumetricLighting.hlsl",
"Data/Shaders/ISBasicCopy.hlsl",
"Data/Shaders/ISBlur.hlsl",
"Data/Shaders/ISCompositeLensFlareVolumetricLighting.hlsl",
"Data/Shaders/ISCopy.hlsl",
"Data/Shaders/ISDebugSnow.hlsl",
"Data/Shaders/ISDepthOfField.hlsl",
"Data/Shaders/ISDoubleVision.hlsl",
"Data/Shaders/ISDownsample.hlsl",
"Data/Shaders/ISExp.hlsl",
"Data/Shaders/ISHDR.hlsl",
"Data/Shaders/ISIBLensFlare.hlsl",
"Data/Shaders/ISLightingComposite.hlsl",
"Data/Shaders/ISLocalMap.hlsl",
"Data/Shaders/ISMap.hlsl",
"Data/Shaders/ISNoise.hlsl",
"Data/Shaders/ISRadialBlur.hlsl",
"Data/Shaders/ISReflectionsRayTracing.hlsl",
"Data/Shaders/ISRefraction.hlsl",
"Data/Shaders/ISSAOBlur.hlsl",
"Data/Shaders/ISSAOCameraZ.hlsl",
"Data/Shaders/ISSAOComposite.hlsl",
"Data/Shaders/ISSAOMinify.hlsl",
"Data/Shaders/ISSILComposite.hlsl",
"Data/Shaders/ISSimpleColor.hlsl",
"Data/Shaders/ISSnowSSS.hlsl",
"Data/Shaders/ISTemporalAA.hlsl",
"Data/Shaders/ISUpsampleDynamicResolution.hlsl",
"Data/Shaders/ISVolumetricLighting.hlsl",
"Data/Shaders/ISVolumetricLightingBlurHCS.hlsl",
"Data/Shaders/ISVolumetricLightingBlurVCS.hlsl",
"Data/Shaders/ISVolumetricLightingGenerateCS.hlsl",
"Data/Shaders/ISVolumetricLightingRaymarchCS.hlsl",
"Data/Shaders/ISWaterBlend.hlsl",
"Data/Shaders/ISWaterDisplacement.hlsl",
"Data/Shaders/ISWaterFlow.hlsl",
"Data/Shaders/ISWorldMap.hlsl",
"Data/Shaders/InverseSquareLighting/InverseSquareLighting.hlsli",
"Data/Shaders/LICENSE",
"Data/Shaders/LensFlare.hlsl",
"Data/Shaders/LightLimitFix/ClusterBuildingCS.hlsl",
"Data/Shaders/LightLimitFix/ClusterCullingCS.hlsl",
"Data/Shaders/LightLimitFix/Common.hlsli",
"Data/Shaders/LightLimitFix/LightLimitFix.hlsli",
"Data/Shaders/LightLimitFix/LocalShadowCopyCS.hlsl",
"Data/Shaders/Lighting.hlsl",
"Data/Shaders/Menu/BackgroundBlurComposite.hlsl",
"Data/Shaders/Menu/BackgroundBlurHorizontal.hlsl",
"Data/Shaders/Menu/BackgroundBlurVertical.hlsl",
"Data/Shaders/Particle.hlsl",
"Data/Shaders/PostProcessing/Border/border.cs.hlsl",
"Data/Shaders/PostProcessing/Border/border_clear_mv.cs.hlsl",
"Data/Shaders/PostProcessing/CODBloom/bloom.cs.hlsl",
"Data/Shaders/PostProcessing/CODBloom/bloom.ps.hlsl",
"Data/Shaders/PostProcessing/Camera/camera.ps.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/GT7ToneMapping.hlsli",
"Data/Shaders/PostProcessing/ColorGrading/Include/OpenDRT.hlsli",
"Data/Shaders/PostProcessing/ColorGrading/Include/OpenDRTConfig.hlsli",
"Data/Shaders/PostProcessing/ColorGrading/Include/RenoDX.MIT.LICENSE",
"Data/Shaders/PostProcessing/ColorGrading/Include/RenoDXToneMapping.hlsli",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/color.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/color/acescc.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/color/acescct.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/color/arri.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/color/castlecsf.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/color/clamp.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/color/colorvideovdp.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/color/convert.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/color/dtucs.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/color/gamma.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/color/gamut.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/color/ictcp.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/color/ipt.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/color/macleod_boynton.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/color/oklab.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/color/pq.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/color/rgb.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/color/srgb.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/color/stockman.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/color/ycbcr.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/colorcorrect.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/math.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/math/constants.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/math/cross.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/math/select.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/math/sign.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/tonemap/aces.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/tonemap/frostbite.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/tonemap/hermite_spline.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/tonemap/neutwo.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/Include/renodx/tonemap/psychov_17.hlsl",
"Data/Shaders/PostProcessing/ColorGrading/colorgrading.hlsl",
"Data/Shaders/PostProcessing/Composite/composite.ps.hlsl",
"Data/Shaders/PostProcessing/DoF/bokehshapes/cutestar.png",
"Data/Shaders/PostProcessing/DoF/bokehshapes/fringy_soft_chr_rb.png",
"Data/Shaders/PostProcessing/DoF/bokehshapes/hex.png",
"Data/Shaders/PostProcessing/DoF/bokehshapes/hex_fringy_soft.png",
"Data/Shaders/PostProcessing/DoF/bokehshapes/moyheart.png",
"Data/Shaders/PostProcessing/DoF/bokehshapes/square.png",
"Data/Shaders/PostProcessing/DoF/dof.cs.hlsl",
"Data/Shaders/PostProcessing/DoF/dof_gather_kernel.hlsli",
"Data/Shaders/PostProcessing/DoF/dof_sparse.hlsl",
"Data/Shaders/PostProcessing/HistogramAutoExposure/common.hlsli",
"Data/Shaders/PostProcessing/HistogramAutoExposure/histogram.cs.hlsl",
"Data/Shaders/PostProcessing/LUT/lut.ps.hlsl",
"Data/Shaders/PostProcessing/LensFlare/lensflare.cs.hlsl",
"Data/Shaders/PostProcessing/LensFlare/lensflare_fft.cs.hlsl",
"Data/Shaders/PostProcessing/LocalExposure/localexposure.cs.hlsl",
"Data/Shaders/PostProcessing/MotionBlur/motionblur_blurpass.cs.hlsl",
"Data/Shaders/PostProcessing/MotionBlur/motionblur_horizontalpass.cs.hlsl",
"Data/Shaders/PostProcessing/MotionBlur/motionblur_neighborpass.cs.hlsl",
"Data/Shaders/PostProcessing/MotionBlur/motionblur_verticalpass.cs.hlsl",
"Data/Shaders/PostProcessing/PhysicalGlare/aperture.cs.hlsl",
"Data/Shaders/PostProcessing/PhysicalGlare/composite.cs.hlsl",
"Data/Shaders/PostProcessing/PhysicalGlare/fft.cs.hlsl",
"Data/Shaders/PostProcessing/PhysicalGlare/multiply.cs.hlsl",
"Data/Shaders/PostProcessing/PhysicalGlare/pack.cs.hlsl",
"Data/Shaders/PostProcessing/PhysicalGlare/psf.cs.hlsl",
"Data/Shaders/PostProcessing/PhysicalGlare/tearfilm.cs.hlsl",
"Data/Shaders/PostProcessing/PhysicalGlare/threshold.cs.hlsl",
"Data/Shaders/PostProcessing/Vignette/vignette.ps.hlsl",
"Data/Shaders/PostProcessing/common.hlsli",
"Data/Shaders/PostProcessing/copy.ps.hlsl",
"Data/Shaders/PostProcessing/fullscreen.hlsli",
"Data/Shaders/ProceduralSun/LICENSE",
"Data/Shaders/ProceduralSun/ProceduralSun.hlsli",
"Data/Shaders/RunGrass.hlsl",
"Data/Shaders/ScreenSpaceGI/blur.cs.hlsl",
"Data/Shaders/ScreenSpaceGI/common.hlsli",
"Data/Shaders/ScreenSpaceGI/fast_2uges.dds",
"Data/Shaders/ScreenSpaceGI/gi.cs.hlsl",
"Data/Shaders/ScreenSpaceGI/prefilterDepths.cs.hlsl",
"Data/Shaders/ScreenSpaceGI/prefilterNormal.cs.hlsl",
"Data/Shaders/ScreenSpaceGI/prefilterRadiance.cs.hlsl",
"Data/Shaders/ScreenSpaceGI/radianceDisocc.cs.hlsl",
"Data/Shaders/ScreenSpaceGI/upsample.cs.hlsl",
"Data/Shaders/ScreenSpaceShadows/RaymarchCS.hlsl",
"Data/Shaders/ScreenSpaceShadows/ScreenSpaceShadows.hlsli",
"Data/Shaders/ScreenSpaceShadows/bend_sss_gpu.hlsli",
"Data/Shaders/Skin/Skin.hlsli",
"Data/Shaders/Skin/skin_detail_n.dds",
"Data/Shaders/Sky.hlsl",
"Data/Shaders/Skylighting/Skylighting.hlsli",
"Data/Shaders/Skylighting/UpdateProbesCS.hlsl",
"Data/Shaders/SnowCover/MarkarthWorld.json",
"Data/Shaders/SnowCover/RiftenWorld.json",
"Data/Shaders/SnowCover/Skyrim.dds",
"Data/Shaders/SnowCover/SnowCover.hlsli",
"Data/Shaders/SnowCover/SolitudeWorld.json",
"Data/Shaders/SnowCover/Tamriel.json",
"Data/Shaders/SnowCover/WhiterunWorld.json",
"Data/Shaders/SnowCover/WindhelmWorld.json",
"Data/Shaders/SnowCover/blacklist.txt",
"Data/Shaders/SnowCover/default/main.dds",
"Data/Shaders/SnowCover/default/main_n.dds",
"Data/Shaders/SnowCover/default/main_rmaos.dds",
"Data/Shaders/SnowCover/whitelist.txt",
"Data/Shaders/SubsurfaceScattering/Burley.hlsli",
"Data/Shaders/SubsurfaceScattering/DiffuseExtractionCS.hlsl",
"Data/Shaders/SubsurfaceScattering/SSSCommon.hlsli",
"Data/Shaders/SubsurfaceScattering/SeparableSSS.hlsli",
"Data/Shaders/SubsurfaceScattering/SeparableSSSCS.hlsl",
"Data/Shaders/TerrainBlending/DepthBlend.hlsl",
"Data/Shaders/TerrainBlending/TerrainBlending.hlsli",
"Data/Shaders/TerrainShadows/LODShadowCapture.hlsl",
"Data/Shaders/TerrainShadows/ShadowUpdate.cs.hlsl",
"Data/Shaders/TerrainShadows/TerrainShadows.hlsli",
"Data/Shaders/TerrainVariation/TerrainVariation.hlsli",
"Data/Shaders/Upscaling/CopyDepthToSharedBufferPS.hlsl",
"Data/Shaders/Upscaling/DepthRefractionUpscalePS.hlsl",
"Data/Shaders/Upscaling/EncodeTexturesCS.hlsl",
"Data/Shaders/Upscaling/FidelityFX/amd_fidelityfx_framegeneration_dx12.dll",
"Data/Shaders/Upscaling/FidelityFX/amd_fidelityfx_loader_dx12.dll",
"Data/Shaders/Upscaling/FidelityFX/amd_fidelityfx_upscaler_dx12.dll",
"Data/Shaders/Upscaling/FidelityFX/license.md",
"Data/Shaders/Upscaling/RCAS/RCAS.hlsl",
"Data/Shaders/Upscaling/Streamline/license.txt",
"Data/Shaders/Upscaling/Streamline/nvngx_dlss.dll",
"Data/Shaders/Upscaling/Streamline/nvngx_dlss.license.txt",
"Data/Shaders/Upscaling/Streamline/reflex.license.txt",
"Data/Shaders/Upscaling/Streamline/sl.common.dll",
"Data/Shaders/Upscaling/Streamline/sl.dlss.dll",
"Data/Shaders/Upscaling/Streamline/sl.interposer.dll",
"Data/Shaders/Upscaling/Streamline/sl.pcl.dll",
"Data/Shaders/Upscaling/Streamline/sl.reflex.dll",
"Data/Shaders/Upscaling/UnderwaterMaskUpscalePS.hlsl",
"Data/Shaders/Upscaling/UpscaleVS.hlsl",
"Data/Shaders/Utility.hlsl",
"Data/Shaders/VolumetricShadows/BlurShadowCS.hlsl",
"Data/Shaders/VolumetricShadows/DownsampleShadowCS.hlsl",
"Data/Shaders/VolumetricShadows/VolumetricShadows.hlsli",
"Data/Shaders/Water.hlsl",
"Data/Shaders/WaterEffects/WaterCaustics.hlsli",
"Data/Shaders/WaterEffects/WaterParallax.hlsli",
"Data/Shaders/WaterEffects/watercaustics.dds",
"Data/Shaders/WetnessEffects/WetnessEffects.hlsli",
"Data/Shaders/WetnessEffects/optimized-ggx.hlsli",
"Data/meshes/water/WaterMesh.nif",
"Data/textures/heightmaps/readme.txt",
"Data/textures/terrain/HeightMaps/Blackreach.Terrain.HeightMap.-7.-8.7.12.-284.861.dds",
"Data/textures/terrain/HeightMaps/DLC01FalmerValley.Terrain.HeightMap.-16.-13.10.13.-530.2212.dds",
"Data/textures/terrain/HeightMaps/DLC01SoulCairn.Terrain.HeightMap.-52.-43.30.44.-188.245.dds",
"Data/textures/terrain/HeightMaps/DLC1HunterHQWorld.Terrain.HeightMap.-31.-8.3.5.-662.308.dds",
"Data/textures/terrain/HeightMaps/DLC2ApocryphaWorld.Terrain.HeightMap.-6.-1.7.9.-250.-206.dds",
"Data/textures/terrain/HeightMaps/DLC2SolstheimWorld.Terrain.HeightMap.-64.-64.127.127.-1024.6342.dds",
"Data/textures/terrain/HeightMaps/DeepwoodRedoubtWorld.Terrain.HeightMap.-39.15.-27.24.-618.472.dds",
"Data/textures/terrain/HeightMaps/JaphetsFollyWorld.Terrain.HeightMap.-7.-6.6.6.-210.163.dds",
"Data/textures/terrain/HeightMaps/MarkarthWorld.Terrain.HeightMap.-48.-3.-31.5.-3375.2609.dds",
"Data/textures/terrain/HeightMaps/SkuldafnWorld.Terrain.HeightMap.40.-21.62.-1.-285.1876.dds",
"Data/textures/terrain/HeightMaps/Sovngarde.Terrain.HeightMap.-23.-32.34.40.-1331.4715.dds",
"Data/textures/terrain/HeightMaps/Tamriel.Terrain.HeightMap.-57.-43.61.50.-4629.4924.dds",
"Data/textures/terrain/HeightMaps/ccBGSSSE067DeadlandsWorld.Terrain.HeightMap.-6.-4.4.7.-140.353.dds",
"Data/textures/terrain/HeightMaps/ccKRTSSE001QNWorld.Terrain.HeightMap.-3.-4.2.2.-972.265.dds"};

    /// <summary>
    /// A case-insensitive copy of Retired, used only for lookups. This lets "data/shaders/license"
    /// match "Data/Shaders/LICENSE". Prepare still walks the array so its order stays fixed.
    /// </summary>
    public static readonly HashSet<string> RetiredPaths = new HashSet<string>(Retired, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Prepare reaches the game check only through this delegate, through Closed. Code in the same
    /// assembly can assign another function to change that check without starting or stopping
    /// processes.
    /// </summary>
    internal static Func<bool> IsGameRunning = GameRunning;
    /// <summary>
    /// Returns true as soon as any process with either listed name exists, and false if neither
    /// name matches a process. The returned process is disposed by the using block when the method
    /// returns from inside it.
    /// </summary>
    private static bool GameRunning()
    {
        string[] names = { "SkyrimSE", "skse64_loader" };
        foreach (string name in names)
            foreach (Process process in Process.GetProcessesByName(name))
                using (process) { return true; }
        return false;
    }
    /// <summary>
    /// A guard called before each step in Prepare that writes to disk. It throws an IOException
    /// when the game is running, so moves stop before the next file is touched. Files already moved
    /// stay in the backup.
    /// </summary>
    private static void Closed()
    {
        if (IsGameRunning()) throw new IOException("Fermez Skyrim pour retirer le module graphique et éviter sa compilation au prochain lancement.");
    }
    /// <summary>
    /// Throws when the path, or any folder above it, exists and is a reparse point (symbolic link
    /// or junction). This keeps moves and deletes from following a link out of the game copy.
    /// </summary>
    private static void Plain(string path)
    {
        // Walks upward from the full path. For example "D:\G\R\Data\a.ini" checks a.ini, Data, R,
        // G and then "D:\". Path.GetDirectoryName returns null at the drive root, which ends the
        // loop. Parts that do not exist yet are skipped, so a backup path that is still to be
        // created passes.
        for (string current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Lien de fichier ou dossier refusé lors du retrait graphique.");
    }
    /// <summary>
    /// Returns the file's SHA-256 as lowercase hex with no separators. BitConverter gives
    /// "AB-01-..."; after the dashes are removed and the text is lowercased this becomes "ab01...",
    /// 64 characters for the 32-byte digest. Prepare uses this string as the backup file name and
    /// to compare contents.
    /// </summary>
    private static string Hash(string path)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream file = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Compares only the last folder name, ignoring case, after trailing separators are trimmed. So
    /// "D:\G\Skyrim Special Edition - Pelraren\" and "...\skyrim special edition - pelraren" both
    /// pass, and any other folder name fails.
    /// </summary>
    public static bool IsPelraren(string root)
    {
        return string.Equals(Path.GetFileName(Path.GetFullPath(root).TrimEnd('\\', '/')), "Skyrim Special Edition - Pelraren", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Root gets a trailing separator before the prefix test, so a sibling folder whose name merely
    /// starts with the same text is not treated as inside it. Example: root "D:\G\Skyrim Special
    /// Edition - Pelraren" and destination "D:\G\Skyrim Special Edition - Pelraren\Data\Shaders\LICENSE"
    /// give "Data/Shaders/LICENSE". That path is listed, so the result is true.
    /// </summary>
    public static bool SkipInstall(string root, string destination)
    {
        // The root was already normalized in the summary's example. The appended separator also
        // makes IsPelraren's own trim needed, since otherwise Path.GetFileName would return an
        // empty name.
        root = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        // The destination is made absolute the same way as the root, so relative or "..\"-style
        // input is compared in resolved form.
        destination = Path.GetFullPath(destination);
        // IsPelraren is checked first, so installs into any other root are never skipped. The
        // substring after the root is turned into '/' form so it matches the entries in
        // RetiredPaths.
        return IsPelraren(root) && destination.StartsWith(root, StringComparison.OrdinalIgnoreCase) && RetiredPaths.Contains(destination.Substring(root.Length).Replace('\\', '/'));
    }
    /// <summary>
    /// Returns false when none of the listed files exist and nothing changes. Returns true after
    /// every found file has been moved to, or matched against, the backup. Throws an IOException
    /// for a wrong root, a link in any path, a running game, a missing executable or Data folder, a
    /// backup that disagrees with its name, or a file that changes during the run.
    /// </summary>
    public static bool Prepare(string root)
    {
        // Trailing separators are trimmed so the Path.Combine calls below and IsPelraren see the
        // same root form.
        root = Path.GetFullPath(root).TrimEnd('\\', '/');
        // This check comes before anything else, so a root with any other folder name is refused
        // before any disk access beyond path resolution.
        if (!IsPelraren(root)) throw new IOException("Le dossier du jeu solo est protégé.");
        // Refuses a linked root and a running game before even listing files.
        Plain(root); Closed();
        // Requires the game executable and the Data folder under the root. A half-copied or wrong
        // folder that only has the right name therefore stops here with nothing changed.
        if (!File.Exists(Path.Combine(root, "SkyrimSE.exe")) || !Directory.Exists(Path.Combine(root, "Data"))) throw new IOException("Copie Pelraren incomplète : retrait graphique interrompu.");
        // Holds the relative paths, in Retired order, of the listed files that exist now. The two
        // later loops work only on these.
        var found = new List<string>();
        // Plain runs on every listed path, even missing ones, so a link anywhere in the folders
        // above a listed file stops the run before any move.
        foreach (string item in Retired)
        {
            string file = Path.Combine(root, item); Plain(file); if (File.Exists(file)) found.Add(item);
        }
        // Nothing to remove, so no backup folder or log is created.
        if (found.Count == 0) return false;
        // The backup folder sits inside the game root under this fixed name. Checking it for links
        // here covers the case where it already exists from an earlier run.
        string backup = Path.Combine(root, "Pelraren-Retired3979"); Plain(backup);
        // A read-only pass that runs before any write. If an existing "<hash>.disabled" no longer
        // has the hash its name claims, the run stops before a single file has been moved.
        foreach (string entry in found)
        {
            string file = Path.Combine(root, entry); string hash = Hash(file); string saved = Path.Combine(backup, hash + ".disabled"); Plain(saved);
            // A backup whose content no longer matches its name would make the delete below drop
            // the only good copy, which is why this stops the whole run.
            if (File.Exists(saved) && Hash(saved) != hash) throw new IOException("Sauvegarde incohérente : " + entry);
        }
        // The backup folder is created only after all checks have passed, and after one more game
        // check.
        Closed(); Directory.CreateDirectory(backup);
        // Each file is hashed again here rather than reusing the first pass. A file that changed
        // between the passes is then stored under its current content.
        foreach (string entry in found)
        {
            // The game and link checks repeat for each file, so a game started part-way stops the
            // loop at the next file.
            Closed(); string file = Path.Combine(root, entry); Plain(file); string hash = Hash(file); string saved = Path.Combine(backup, hash + ".disabled");
            Plain(saved); Directory.CreateDirectory(Path.GetDirectoryName(saved));
            // Appends "UTC round-trip time | relative path | hash" to RESTAURATION.txt in UTF-8
            // without a byte order mark. The backup name keeps only the hash, so this line is the
            // only record of where a file came from. The line is written before the move.
            File.AppendAllText(Path.Combine(backup, "RESTAURATION.txt"), DateTime.UtcNow.ToString("o") + " | " + entry + " | " + hash + Environment.NewLine, new UTF8Encoding(false));
            // One last game check between writing the log line and moving the file.
            Closed();
            // Both ends of the move are checked for links again right before the move, since
            // either could have changed since the last check.
            Plain(file); Plain(saved);
            // When a copy with this hash already exists, because of an earlier run or because two
            // listed files have the same content, both are hashed again. If both still match, only
            // the game file is deleted, since its content is already stored. If either has
            // changed, the run stops.
            if (File.Exists(saved)) { if (Hash(saved) != hash || Hash(file) != hash) throw new IOException("Fichier modifié pendant le retrait."); File.Delete(file); }
            else File.Move(file, saved);
        }
        // Reached only after every found file has been moved or deleted. Each one is now recorded
        // in the backup by its hash and has a line in RESTAURATION.txt.
        return true;
    }
}
