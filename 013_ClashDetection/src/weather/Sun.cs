/*
 * Derives sun and moon directions, light color and lighting strengths from declination, date, time
 * of day and a skydome rotation, then recolors the six faces of a skybox by running a Burst
 * parallel job over each face's pixels. SetAstronomic must run before calculateSkyBox, because the
 * job reads ToSun, ToMoon, Diffuse, moonPhase and Bright. On its first run, calcSkyBox builds the
 * face table and loads a source material. Each run then creates fresh output textures from that
 * material's faces and assigns them to the active RenderSettings skybox.
 */
using System;
using UnityEngine;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using aux;

namespace weather {
  public class Sun {
    /// <summary>
    /// Direction vectors are in Unity's y-up frame once SetAstronomic returns.
    /// </summary>
    public Vector3 ToLight;
    public Vector3 ToSun;
    public Vector3 ToMoon;
    public Vector3 FromLight;
    public Color   Color;
    public float   Ambient { get; private set; }
    public float   Diffuse { get; private set; }
    public float   Specular { get; private set; }
    public float   Bright { get; private set; }

    /// <summary>
    /// Fraction taken from the date in SetAstronomic, read by the moon halo; 0.5 gives the
    /// strongest moon.
    /// </summary>
    private float moonPhase;

    public class SideTexture {
      public Vector3 normal;
      public Vector3 tangent;
      public Vector3 binormal;
      public string textureName;
      public Texture2D initTex;
      public Texture2D finalTex;
    }
    /// <summary>
    /// Filled by validateSideTex in the order front, back, left, right, up, down.
    /// </summary>
    private SideTexture[] sideTex = new SideTexture[6];
    public bool bCalcGradient = true;
    public bool bCalcSunHalo = true;
    public bool bCalcMoonHalo = true;
    /// <summary>
    /// Number of parallel job indices; each one processes height / jobsCount rows of a face.
    /// </summary>
    private int jobsCount = 16;
    private Material initialSkybox = null;
    /// <summary>
    /// Set once the face table exists and the source material is loaded, so later runs only replace
    /// the output textures.
    /// </summary>
    private bool isSkyboxLoaded = false;
    private bool isSolidColor = false;
    private Color solidColor = Color.white;

    [BurstCompile(CompileSynchronously = false, FloatPrecision = FloatPrecision.Low)]
    public struct calcPixelParallel : IJobParallelFor {
      float3 view;
      float4 retColor;
      float4 color;
      float dotSun;
      float dotMoon;
      float reddy;
      bool underGround;

      float4 sunHaloColor;
      float4 moonHaloColor;
      float4 sunColor;
      float4 moonColor;
      float4 groundColor;
      float4 ident;
      float4 reddyColor;
      float4 redStripColor;

      public float3 uToSun;
      public float3 uToMoon;
      public bool bCalcGradient;
      public bool bCalcSunHalo;
      public bool bCalcMoonHalo;
      
      public float Diffuse;
      public float moonPhase;
      public float Brightness;

      public int height;
      public int width;

      public float3 normal;
      public float3 tangent;
      public float3 binormal;

      /// <summary>
      /// Needed because each index writes a whole band of rows, not just element i.
      /// </summary>
      [NativeDisableParallelForRestriction]
      public NativeArray<Color32> nativeColor;
      public int jobsCount;


      public void Execute(int i) {
        // Constants are set here because private fields of the job struct are not set by the
        // scheduler.
        sunHaloColor = new float4(120f, 110f, 50f, 1.0f);
        moonHaloColor = new float4(40f, 95f, 110f, 1.0f);
        sunColor = new float4(80f, 80f, 50f, 1.0f);
        moonColor = new float4(30f, 50f, 50f, 1.0f);
        groundColor = new float4(0.2f, 0.2f, 0.4f, 1.0f);
        reddyColor = new float4(0.2f, -0.5f, -0.3f, 0.0f);
        redStripColor = new float4(80, 20, -15, 0.0f);
        ident = new float4(1.0f);

        // Example: height 512 and jobsCount 16 give 32 rows per index, so index 3 handles rows 96
        // to 127.
        int pixelsPerJob = height / jobsCount;
        for ( int y = i * pixelsPerJob; y < (i + 1) * pixelsPerJob; y++ ) {
          for ( int x = 0; x < width; x++ ) {
            int pixelsNumber = y * width + x;
            // Ray from the cube center through pixel (x, y); the face sits half a width along the
            // normal, so x and y are centered on it.
            view = 0.5f * width * normal + (-0.5f * width + x) * -tangent + (-0.5f * height + y) * binormal;
            view.x *= -1; 
            view = math.normalize(view);
            color.x = nativeColor[pixelsNumber].r;
            color.y = nativeColor[pixelsNumber].g;
            color.z = nativeColor[pixelsNumber].b;
            // Brings the 0..255 channels to 0..1; alpha is never read.
            color /= 255.0f;
            calcPixel();
            // Brightness scales the result, and Unity clamps to 0..1 when the Color is stored as a
            // Color32.
            nativeColor[pixelsNumber] = new Color(retColor.x, retColor.y, retColor.z, 1.0f) * Brightness;
          }
        }
      }

      private void calcPixel () {
        retColor = color;
        dotSun = math.dot(view, uToSun);
        dotMoon = math.dot(view, uToMoon);
        underGround = view.y < 0.0f;

        // The gradient factor bf starts at 1. tan(1)² ≈ 2.43, so the test holds only when the
        // view's elevation is at most 1 radian, and bf then becomes that elevation.
        if ( bCalcGradient ) {
          float bf = 1;
          float tf = math.tan(1*1);
          float tf2 = tf * tf;
          float3 tut = view * view;
          if(tf2 * (tut.x + tut.z) >= tut.y) {
            bf = math.atan2(view.y, math.sqrt(tut.x + tut.z));
            bf = math.abs(bf);
            if ( bf > 1 ) bf = 1;
          }
          // Squaring 1 - bf gives 1 at the horizon and 0 from 1 radian of elevation upward.
          bf = 1 - bf;
          bf = bf * bf;
          if ( underGround ) {
            float xA = 0;
            // Below ground xA ramps from 0 at bf 0.8 to 1 at bf 1. Near the horizon (bf 1) nothing
            // is darkened; far down (bf near 0) xB is 1 and the color is multiplied by (0.8, 0.8,
            // 0.6).
            if ( bf > 0.8f ) xA = (bf - 0.8f) * 5;
            float xB = 1 - xA;
      
            retColor *= ident - groundColor * xB;
          }
        }

        // Must run before calcSunHalo, which reads the reddy value set here.
        calcRedHorizonStrip();
      
        if ( bCalcSunHalo ) calcSunHalo ();
        if ( bCalcMoonHalo ) calcMoonHalo ();
      }

      private void calcRedHorizonStrip () {
        if ( underGround ) return;
        // The strip appears only while the sun is within 1/7 of the horizon in height; reddy grows
        // from 0 there to 1 at that limit.
        reddy = math.abs(uToSun.y) * 7;
        if ( reddy < 1 ) {
          float v = math.abs(view.y);
          float b = math.abs(1 - v) * (1 - reddy);
          // Doubles the strip when looking straight at the sun and cuts it to 0.7 when looking
          // directly away.
          if ( dotSun > 0 ) b *= 1 + dotSun;
          else b *= 1 - dotSun * 0.3f;
          float4 c = new float4();
          c.y = 20f * (1f - reddy);
          c += redStripColor * b;

          retColor += c * 0.003f;
        }
      }

      private void calcSunHalo () {
        // Nonzero only within dotSun 0.75 of the sun; it reaches 1 at the center after squaring.
        float a = math.max(0f, dotSun - 0.75f) * 4.0f;
        a *= a;
        float4 reddyColor2 = new float4(1f);
        // The tint (1,1,1,1) + (1 - reddy)(0.2, -0.5, -0.3, 0) shifts the halo toward red near
        // sunrise or sunset.
        if ( reddy < 1 ) reddyColor2 += (1 - reddy) * reddyColor;
        if ( !underGround ) {
          float gf = 0.0015f;
          retColor += gf * a * sunHaloColor * reddyColor2;

          if ( dotSun > 0.99f ) {
            float x0 = (dotSun - 0.99f) * 60;
            x0 *= x0;
            // The squared value only tops 0.35 within about 0.00014 of dotSun 1, where the disc
            // jumps to a flat 0.6.
            if ( x0 > 0.35f ) x0 = 0.6f;
            retColor += gf * sunColor * x0 * reddyColor2;
          }
        }
      }

      private void calcMoonHalo () {
        // Halo starts at dotMoon 0.85 and reaches 1 at the center.
        float a = math.max(0f, dotMoon - 0.85f) * 6.666666f;
        a *= a;
        // Moon strength rises as Diffuse falls toward night and as moonPhase approaches 0.5.
        float b = (0.9f - Diffuse) * 1.1111f * (1 - 2 * math.abs(moonPhase - 0.5f));
        float mhf = 0.30f;
        if ( !underGround ) {
          float gf = 0.015f;
          retColor += gf * mhf * a * moonHaloColor * b;

          if ( dotMoon > 0.99f ) {
            float x0 = (dotMoon - 0.99f) * 60;
            x0 *= x0;
            if ( x0 > 0.35f ) x0 = 0.6f;
            retColor += 0.02f * moonColor * x0 * b;
          }
        }
      }
    }

    /// <summary>
    /// Works in a z-up frame and converts the vectors to Unity's axes only at the end.
    /// </summary>
    public void SetAstronomic (int Declin, int Month, int Day, float TimeOfDay, float Rotation) {

      // Angle between the pole and the zenith; Declin is in degrees.
      float rot_alpha = (90f - Declin) * Mathf.Deg2Rad;
      var cos_alpha = Mathf.Cos (rot_alpha);
      var sin_alpha = Mathf.Sin (rot_alpha);

      // Hour angle: a full turn per 24 hours, so 12.0 gives π.
      var omega = Mathf.PI * 2 * (TimeOfDay / 24f);
      ToSun = calculateDirection (cos_alpha, sin_alpha, Month, Day, omega, Rotation);

      // Example: month 3, day 10 gives 100 / 29.53 = 3.39, floored to 3, then 3 / 29.53 ≈ 0.10.
      var fUnitFrac = Mathf.Floor ((Month * 30 + Day) / 29.53f) / 29.53f;
      moonPhase = fUnitFrac;
      omega = Mathf.PI * 2 * (-fUnitFrac + (TimeOfDay / 24f));
      ToMoon = calculateDirection (cos_alpha, sin_alpha, Month, Day, omega, Rotation);

      bool lightIsSun = true;
      // 1 at phase 0.5, falling to 0 at phase 0 or 1.
      var useMoon = 1 - 2f * Mathf.Abs (fUnitFrac - 0.5f);

      // Ramps from 0 at moon height 0.1 to 1 at about 0.24.
      var f = (ToMoon.z - 0.1f) * 7f;
      if ( f < 0 ) f = 0;
      if ( f > 1 ) f = 1;
      var moonMinus = -1.0f + 0.15f * (useMoon - 0.2f) * f;

      // Example: sun height 0.2 gives 1.24, clamped to 1. Very low suns fall to the moonMinus
      // floor and may hand the light to the moon. The final line maps -1..1 onto 0..1.
      Bright = (ToSun.z + 0.11f) * 4;
      if ( Bright >= 1 ) Bright = 1;
      else if ( Bright <= moonMinus ) {
        if ( ToMoon.z > 0.1f && useMoon > 0.2f )
          lightIsSun = false;
        Bright = moonMinus;
      }
      Bright = Bright * 0.5f + 0.5f;

      float ambient = 0.2f + Bright * 1.25f;
      Diffuse = 0.05f + Bright * 0.95f;
      Specular = 0.4f + Bright * 0.6f;
      // Example: with Bright 1, Diffuse is 1, Specular 1 and Ambient 0.2 + 1.25 - 1 = 0.45.
      Ambient = ambient - Diffuse;

      if ( lightIsSun ) {
        Color = new Color (1.0f, 0.97f, 0.9f);
        // Example: sun height 0.1 gives reddy 0.6, so green 0.64 and blue 0.58.
        var reddy = 1 - Mathf.Abs (ToSun.z) * 4;
        if ( reddy > 0 ) {
          Color.g = 1 - reddy * 0.6f;
          Color.b = 1 - reddy * 0.7f;
        }
        ToLight = ToSun;
        // A sun below the horizon is flattened onto it, so the light never points up from
        // underground.
        if ( ToSun.z < 0 ) {
          ToLight.z = 0;
          ToLight.Normalize ();
        }
      }

      else {
        Color.r = 0.7f * useMoon;
        Color.g = Color.b = useMoon;
        ToLight = ToMoon;
      }

      ToSun = GL2Unity (ToSun);
      ToMoon = GL2Unity (ToMoon);
      ToLight = GL2Unity (ToLight);
      FromLight = -ToLight;
    }

    /// <summary>
    /// Maps the z-up frame to Unity's y-up frame, mirroring x.
    /// </summary>
    private static Vector3 GL2Unity (Vector3 value) {
      return new Vector3 (-value.x, value.z, value.y);
    }

    Vector3 calculateDirection (float cos_alpha, float sin_alpha, int month, int day, float tm, float rotation) {
      // Day of year, approximated with 30-day months, offset by 80 and used as an angle in
      // degrees.
      float delta = ((month * 30) + day - 80) * Mathf.Deg2Rad;
      float sin_tm = Mathf.Sin (tm);
      float cos_tm = Mathf.Cos (tm);
      // Seasonal term: declination swings by up to 22.5 degrees over the year.
      float sin_delta = Mathf.Sin (22.5f * Mathf.Deg2Rad * Mathf.Sin (delta));
      Vector3 Tmp = new Vector3 ();
      Tmp.x = sin_tm;
      Tmp.y = -(cos_tm * cos_alpha + sin_delta * sin_alpha);
      Tmp.z = sin_delta * cos_alpha - cos_tm * sin_alpha;

      rotation *= -Mathf.Deg2Rad; // rotation of the whole skydome arount the world up axis
      float cos_rot = Mathf.Cos (rotation);
      float sin_rot = Mathf.Sin (rotation);
      float ltm = Tmp.x;
      float sun_height = Tmp.y;
      // Rotates about this frame's up axis (z), turning x and y together.
      Tmp.x = ltm * cos_rot - sun_height * sin_rot;
      Tmp.y = ltm * sin_rot + sun_height * cos_rot;

      Tmp.Normalize ();
      return Tmp;
    }

    void calcSideTex (SideTexture sT) {
      if ( !isSolidColor ) {
        var sourceColors = sT.initTex.GetPixels32 ();

        // TempJob memory is disposed right after the job is completed below.
        NativeArray<Color32> nativeColor = new NativeArray<Color32> (sourceColors, Allocator.TempJob);
        nativeColor.CopyFrom (sourceColors);

        var job = new calcPixelParallel () {
          height = sT.initTex.height,
          width = sT.initTex.width,
          normal = sT.normal,
          tangent = sT.tangent,
          binormal = sT.binormal,

          uToSun = ToSun,
          uToMoon = ToMoon,
          bCalcGradient = bCalcGradient,
          bCalcSunHalo = bCalcSunHalo,
          bCalcMoonHalo = bCalcMoonHalo,
            
          Diffuse = Diffuse,
          moonPhase = moonPhase,
          Brightness = Bright,

          nativeColor = nativeColor,
          jobsCount = jobsCount,
        };

        // Batch size 1 lets each row band run as its own work item; Complete blocks until all
        // bands finish.
        var handle = job.Schedule (jobsCount, 1);
        handle.Complete ();

        sT.finalTex.SetPixels32 (nativeColor.ToArray ());
        nativeColor.Dispose ();
      }

      else {
        // The solid-color path skips the job and fills every pixel with solidColor.
        Color32[] col = sT.finalTex.GetPixels32 ();
        SetTextureColor (solidColor, sT, col);
        sT.finalTex.SetPixels32 (col);
      }
      // Builds mipmaps and drops the CPU copy, so calcSkyBox recreates the textures instead of
      // reusing them.
      sT.finalTex.Apply (true, true);
    }

    private static void SetTextureColor (Color color, SideTexture sT, Color32[] col) {
      // Fills row by row; col must hold width × height entries.
      for ( int i = 0; i < sT.finalTex.height; ++i ) {
        for ( int j = 0; j < sT.finalTex.width; ++j ) {
          col[i * sT.finalTex.width + j] = color;
        }
      }
    }

    public void calculateSkyBox (bool _isSolidColor, Color _color) {
      isSolidColor = _isSolidColor;
      solidColor = _color;
      calcSkyBox ();
    }

    void calcSkyBox () {
      // The first call builds the face table and loads the source material. Later calls destroy
      // the previous outputs first.
      if ( !isSkyboxLoaded ) {
        validateSideTex ();
        initialSkybox = Resources.Load<Material> ("InitialSkybox");
        isSkyboxLoaded = true;
      }

      else {
        for ( int i = 0; i < 6; i++ ) 
          TextureHelper.DestroyTexture (sideTex[i].finalTex);
      }

      for ( int i = 0; i < 6; i++ ) {
        // Sources always come from the loaded material, so each run starts from the unmodified
        // faces.
        sideTex[i].initTex = (Texture2D)initialSkybox.GetTexture (sideTex[i].textureName);
        sideTex[i].finalTex = TextureHelper.CreateEmpty (sideTex[i].textureName, sideTex[i].initTex.width,
          sideTex[i].initTex.height, TextureFormat.ARGB32, true, false, false);
        sideTex[i].finalTex.wrapMode = TextureWrapMode.Clamp;
        if ( sideTex[i].initTex == null || sideTex[i].finalTex == null ) {
          UnityEngine.Debug.LogError ("Texture " + sideTex[i].textureName + " not found.");
          return;
        }
      }

      float a = Time.realtimeSinceStartup;
      Material mat = RenderSettings.skybox;
      // Output textures are written only when a skybox material is active.
      if ( mat != null ) {
        for ( int i = 0; i < 6; i++ ) {
          calcSideTex (sideTex[i]);
          mat.SetTexture (sideTex[i].textureName, sideTex[i].finalTex);
        }
        UnityEngine.Debug.Log ("Skybox generation time: " + ((Time.realtimeSinceStartup - a) * 1000f).ToString () + "ms");
      }
    }

    /// <summary>
    /// Replaces all six entries. The normal is the face direction, and the tangent and binormal
    /// span the face's x and y pixel axes. The names are the six-sided skybox texture properties.
    /// </summary>
    public void validateSideTex () {
      for ( int i = 0; i < 6; i++ ) {
        sideTex[i] = new SideTexture ();
      }

      sideTex[0].normal = new Vector3 (0, 0, 1);
      sideTex[0].tangent = new Vector3 (1, 0, 0);
      sideTex[0].binormal = new Vector3 (0, 1, 0);
      sideTex[0].textureName = "_FrontTex";
      
      sideTex[1].normal = new Vector3 (0, 0, -1);
      sideTex[1].tangent = new Vector3 (-1, 0, 0);
      sideTex[1].binormal = new Vector3 (0, 1, 0);
      sideTex[1].textureName = "_BackTex";

      sideTex[2].normal = new Vector3 (-1, 0, 0);
      sideTex[2].tangent = new Vector3 (0, 0, 1);
      sideTex[2].binormal = new Vector3 (0, 1, 0);
      sideTex[2].textureName = "_LeftTex";

      sideTex[3].normal = new Vector3 (1, 0, 0);
      sideTex[3].tangent = new Vector3 (0, 0, -1);
      sideTex[3].binormal = new Vector3 (0, 1, 0);
      sideTex[3].textureName = "_RightTex";

      sideTex[4].normal = new Vector3 (0, 1, 0);
      sideTex[4].tangent = new Vector3 (1, 0, 0);
      sideTex[4].binormal = new Vector3 (0, 0, -1);
      sideTex[4].textureName = "_UpTex";

      sideTex[5].normal = new Vector3 (0, -1, 0);
      sideTex[5].tangent = new Vector3 (1, 0, 0);
      sideTex[5].binormal = new Vector3 (0, 0, 1);
      sideTex[5].textureName = "_DownTex";
    }
  }
}
