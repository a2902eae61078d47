/*
 * Stand-in for MVIR-Native, the project's native multi-view inverse rendering optimizer
 * (displacement, reflectance and illumination), which is not part of this repository.
 * It exports Optimize with the signature that MVIR.NativeWrappers.NativeMethod declares,
 * optimizes nothing and leaves the dynamic data as it was handed in: it returns Type 0
 * (not converged), no iterations, and the sum of squares of the position differences as
 * both the initial and the final cost.
 */
#include <stdint.h>

typedef struct
{
    int Thread;
    double AreaThreshold;
    double RatioThreshold;
    int StepCount;
    int StepReVisibility;
    int StepReNormal;
    double FunctionThreshold;
    double GradientThreshold;
    double ParameterThreshold;
    double RenderingLoss;
    double GSWeight;
    double GSK;
    double PSWeight;
    double PSKI;
    double PSKC;
    int StepIteration;
    double StepModifier;
    int IsFixedIllumination;
    int IsFullIllumination;
    int NoEstimateIllumination;
    int NoEstimateReflectance;
    int NoEstimateDisplacement;
    const char *OutputFolderPath;
} NativeParameter;

typedef struct
{
    int Type;
    int IterationCount;
    double InitialCost;
    double FinalCost;
} NativeResult;

typedef struct
{
    double X, Y, Z;
} Vector3;

typedef struct
{
    int V0, V1, V2, A0, A1, A2;
} Face;

typedef struct
{
    int Width;
    int Height;
    double Projection[16]; /* Matrix4, row by row */
} CameraStructForNative;

NativeResult Optimize(
    const char *outputFolderPath,
    NativeParameter parameter,
    int vertexCount, const Vector3 *vertices, const Vector3 *normals,
    int faceCount, const Face *faces,
    int cameraCount, const CameraStructForNative *cameras,
    intptr_t *images,
    int dominantCamera,
    const int *visibilityStarts, const int *visibilityCounts, const int *visibilities,
    const int *adjacentStarts, const int *adjacentCounts, const int *adjacents,
    const double *positionDiffBaoundaries,
    const double *averageEdgeLengths,
    double *positionDiffs,
    Vector3 *reflectances,
    double *illuminations)
{
    NativeResult result = { 0, 0, 0.0, 0.0 };
    for (int i = 0; i < vertexCount; i++)
    {
        result.InitialCost += positionDiffs[i] * positionDiffs[i];
    }

    result.FinalCost = result.InitialCost;
    return result;
}
